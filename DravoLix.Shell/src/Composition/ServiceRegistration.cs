/*
 * Builds the shell's dependency-injection container and starts the services that run by themselves
 * once the main window exists. AddDravoLixShell calls one helper per area; each adds singleton
 * factories, and a factory runs only when its service is first resolved, so the order of
 * registration is not the order of construction. Several interfaces are forwarded to one concrete
 * singleton so that both names share one instance. StartShellServices resolves the main graph once
 * on the UI thread, wires session-end events to the upkeep cards and starts the broker connection
 * without awaiting it; ConnectBrokerAsync then reports the broker's status, syncs the watchdog
 * policy and refreshes machine history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using DravoLix.Core.Advisor;
using DravoLix.Core.Advisor.Scoring;
using DravoLix.Core.Broker;
using DravoLix.Core.Checkup;
using DravoLix.Core.Diagnostics;
using DravoLix.Core.GameLayer;
using DravoLix.Core.GameLayer.Impl;
using DravoLix.Core.Jobs;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Licensing.Purchase;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Licensing.Trial.Summary;
using DravoLix.Core.Measurement;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.Sessions;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;
using DravoLix.Core.Timer;
using DravoLix.Core.TweakEngine;
using DravoLix.Core.Upkeep;
using DravoLix.Core.Updates;
using DravoLix.Core.Watchdog;
using DravoLix.Modules.Monitor;
using DravoLix.Modules.Stretch;
using DravoLix.Modules.Timer;
using DravoLix.Modules.Tune;
using DravoLix.Modules.Tune.Tweaks.Latency;
using DravoLix.Modules.Tune.Tweaks.Network;
using DravoLix.Modules.Tune.Tweaks.StorageMemory;
using DravoLix.Modules.Tune.Tweaks.DetectOnly;
using DravoLix.Modules.Tune.Tweaks.Windows;
using DravoLix.Shell.Services;
using DravoLix.Shell.ViewModels;
using DravoLix.Shell.Views;

namespace DravoLix.Shell.Composition;

/// <summary>The shell's DI container: platform services, licensing, game layer, tweak engine, modules, jobs, sessions, updates and view models.</summary>
public static class ServiceRegistration
{
    public static IServiceCollection AddDravoLixShell(this IServiceCollection services)
    {
        // The helpers only add registrations, so a service may depend on one that a later helper
        // registers (the trial identity store needs IBrokerClient from AddTweakEngine). If a
        // service type is registered twice, a single resolve returns the last registration.
        AddPlatform(services);
        AddLicensing(services);
        AddGameLayer(services);       // detection, installed-game enumeration (registers ProcessGameDetectionService as IGameDetectionService)
        AddTweakEngine(services);     // tweak catalog, BrokeredTweakEngine, watchdog (registers IBrokerClient)
        AddAdvisor(services);         // engine Advisor, client telemetry
        AddModules(services);         // Timer, Stretch, Tune, Monitor
        AddJobs(services);
        AddSessions(services);        // per-session history at game exit, checkup
        AddAutoUpdate(services);      // silent auto-update at boot + daily
        AddUpkeep(services);          // build-change watcher + periodic news feed
        AddViewModels(services);
        return services;
    }

    /// <summary>
    /// Each platform service is a singleton. IAppPaths and ILog are at the root of the graph, and
    /// most other factories in this class resolve them.
    /// </summary>
    private static void AddPlatform(IServiceCollection services)
    {
        services.AddSingleton<IAppPaths, AppPaths>();
        // Both the file log and the settings store get their locations from the shared IAppPaths
        // instance.
        services.AddSingleton<ILog>(sp => new FileLog(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<ISettingsStore>(sp => new JsonSettingsStore(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()));
        services.AddSingleton<ITelemetryService>(sp => new TelemetryService(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()));
        services.AddSingleton<IFeedbackService>(sp => new FeedbackService(sp.GetRequiredService<ITelemetryService>()));
        services.AddSingleton<IUpdateService>(sp => new UpdateService(log: sp.GetRequiredService<ILog>()));
        services.AddSingleton<ISystemInfoService, SystemInfoService>();
        // ILog is resolved with GetService, which returns null rather than throwing when no ILog
        // is registered. Here it gets the FileLog, which is registered in this method.
        services.AddSingleton<IStartupRegistration>(sp => new StartupRegistration(
            new Win32MachineStartupEntry(),
            new Win32StartupRegistration(sp.GetService<ILog>()),
            sp.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<IElevationRelauncher>(sp => new ProcessElevationRelauncher(log: sp.GetRequiredService<ILog>()));
        services.AddSingleton<IElevationPrompt>(sp => new ElevationPrompt(
            sp.GetRequiredService<IElevationRelauncher>(),
            sp.GetRequiredService<ITelemetryService>(),
            sp.GetRequiredService<ILog>()));
    }

    private static void AddLicensing(IServiceCollection services)
    {
        // LicenseService depends on ITrialService, which is registered later in
        // AddTrialAndPurchase. This works because the factory resolves it only when LicenseService
        // is first requested.
        services.AddSingleton<LicenseService>(sp => new LicenseService(
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ITelemetryService>(),
            log: sp.GetRequiredService<ILog>(),
            trial: sp.GetRequiredService<ITrialService>()));
        // This forwards ILicenseService to the concrete singleton, so both names return one
        // object. A plain AddSingleton<ILicenseService, LicenseService> would build a second
        // LicenseService with its own state.
        services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());
        AddTrialAndPurchase(services);
    }

    /// <summary>96-hour trial + checkout/claim wiring. Kept separate so the licensing graph reads top-down.</summary>
    private static void AddTrialAndPurchase(IServiceCollection services)
    {
        services.AddSingleton<TrialClient>(_ => new TrialClient());
        // The trial identity goes through the broker client, so resolving it also builds
        // BrokerClient.
        services.AddSingleton<ITrialIdentityStore>(sp => new BrokerTrialIdentityStore(
            sp.GetRequiredService<IAppPaths>(),
            sp.GetRequiredService<IBrokerClient>()));
        // A few TrialService arguments are snapshots and a few are deferred. The version is read
        // once, when the singleton is built. The game exe is looked up only when TrialService
        // calls the last delegate.
        services.AddSingleton<TrialService>(sp =>
        {
            // Telemetry is captured once and wrapped in an Action, so TrialService receives a
            // delegate and not the telemetry service.
            var telemetry = sp.GetRequiredService<ITelemetryService>();
            return new TrialService(
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<TrialClient>(),
                null,
                sp.GetRequiredService<ILog>(),
                new System.Action<string, object?>((name, args) => telemetry.Track(name, args)),
                sp.GetRequiredService<IUpdateService>().CurrentVersion,
                sp.GetRequiredService<ITrialIdentityStore>(),
                () => sp.GetRequiredService<IGameProfileStore>().Load().FirstOrDefault(p => p.ModuleSettings.Count > 0)?.ExeName);
        });
        // Summary counter for the Home trial card's activity block — reads the upkeep log and game-session history, the same stores
        // the engine and the session tracker write to. Failed reads degrade to zero so the card never breaks on a damaged store.
        services.AddSingleton<System.Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts>>(sp => (from, to) =>
        {
            // The try also covers resolving the stores, so a failure while building them yields
            // zero counts as well.
            try
            {
                return TrialSummaryBuilder.Count(
                    sp.GetRequiredService<UpkeepLog>().Load(),
                    sp.GetRequiredService<IGameSessionHistoryStore>().Load(),
                    sp.GetRequiredService<ISettingsStore>().GetString("upkeep.alertLog"),
                    from,
                    to);
            }
            catch
            {
                return TrialActivityCounts.Zero;
            }
        });
        // The view model gets the shared ITrialService and the counting delegate. userIsBusy
        // always reports false here, and the License dialog is given an empty completion callback.
        services.AddSingleton<TrialCardViewModel>(sp =>
        {
            var telemetry = sp.GetRequiredService<ITelemetryService>();
            return new TrialCardViewModel(
                sp.GetRequiredService<ITrialService>(),
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<System.Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts>>(),
                // Thaw/buy CTAs deep-link to the License dialog — one dialog owns the start/checkout/claim handoff.
                surface => LicenseWindow.ShowDialogFor(sp.GetRequiredService<ILicenseService>(), telemetry, surface, () => { }),
                userIsBusy: () => false,
                track: new System.Action<string, object?>((name, args) => telemetry.Track(name, args)));
        });
        // ITrialService resolves to the same TrialService singleton that LicenseService and the
        // trial card use.
        services.AddSingleton<ITrialService>(sp => sp.GetRequiredService<TrialService>());
        // The lock policy combines trial state and settings. The Stretch and Timer auto-mode
        // controllers and their profile handling share this one instance.
        services.AddSingleton<IProfileLockPolicy>(sp => new TrialProfileLockPolicy(
            sp.GetRequiredService<ITrialService>(),
            sp.GetRequiredService<ISettingsStore>()));

        // Purchase (checkout + claim-wait)
        services.AddSingleton(sp => new PlansClient(settings: sp.GetRequiredService<ISettingsStore>()));
        // ClaimPoller depends on ILicenseService, so resolving it builds the whole licensing
        // graph, including TrialService.
        services.AddSingleton(_ => new ClaimClient());
        services.AddSingleton(sp =>
        {
            var telemetry = sp.GetRequiredService<ITelemetryService>();
            return new ClaimPoller(
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<ClaimClient>(),
                sp.GetRequiredService<ILicenseService>(),
                telemetry: new System.Action<string, object?>((name, args) => telemetry.Track(name, args)),
                log: sp.GetRequiredService<ILog>());
        });
    }

    /// <summary>
    /// Game profiles are stored through ISettingsStore, so they live wherever the settings store
    /// keeps its data.
    /// </summary>
    private static void AddGameLayer(IServiceCollection services)
    {
        services.AddSingleton<IGameProfileStore>(sp => new JsonGameProfileStore(sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<ILog>()));
        services.AddSingleton<IGameDiscovery>(sp =>
        {
            // Environment.ProcessPath can be null. In that case ownExeName is null; otherwise it
            // is only the file name, e.g. a path ending in "\\DravoLix.exe" gives "DravoLix.exe".
            string? processPath = System.Environment.ProcessPath;
            return new GameDiscovery(
                new Win32ProcessSnapshot(),
                new Win32FullscreenProbe(),
                new GameLibraryLocator(),
                sp.GetRequiredService<ILog>(),
                null,
                ownExeName: processPath != null ? System.IO.Path.GetFileName(processPath) : null,
                sp.GetRequiredService<IGameIgnoreList>());
        });
        // A type-to-type registration: the container picks a constructor of InstalledGameScanner
        // and supplies its parameters from these registrations.
        services.AddSingleton<IInstalledGameSource, InstalledGameScanner>(); // enumerates installed games for the game catalog
        services.AddSingleton<IGameIgnoreList>(sp => new SettingsGameIgnoreList(sp.GetRequiredService<ISettingsStore>())); // user-blocked exes — backs "Don't add this exe to my profiles"
        // The catalog combines installed games, session history and stored profiles, and it
        // filters against the same ignore-list instance that discovery uses.
        services.AddSingleton<IGameCatalog>(sp => new GameCatalog(
            sp.GetRequiredService<IInstalledGameSource>(),
            sp.GetRequiredService<Core.Sessions.IGameSessionHistoryStore>(),
            sp.GetRequiredService<IGameProfileStore>(),
            log: sp.GetRequiredService<ILog>(),
            ignored: sp.GetRequiredService<IGameIgnoreList>()));
        // Detection wraps the discovery singleton. Everything that watches games goes through this
        // one detector.
        services.AddSingleton<IGameDetectionService>(sp => new ProcessGameDetectionService(
            log: sp.GetRequiredService<ILog>(),
            discovery: sp.GetRequiredService<IGameDiscovery>()));
        // One watch list is shared by the Stretch and Timer auto-mode controllers and by the
        // session tracker, so all three see the same detected games.
        services.AddSingleton<GameWatchList>(sp => new GameWatchList(sp.GetRequiredService<IGameDetectionService>()));
    }

    private static void AddTweakEngine(IServiceCollection services)
    {
        // The local engine stores transactions, the journal and tweak state through files under
        // IAppPaths.
        services.AddSingleton<IRestorePointService, RestorePointService>();
        services.AddSingleton<ITransactionStore>(sp => new FileTransactionStore(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<ITweakJournal>(sp => new FileTweakJournal(sp.GetRequiredService<IAppPaths>()));
        // The concrete TweakEngine is registered under its own type and is not exposed as
        // ITweakEngine. Consumers of ITweakEngine get the BrokeredTweakEngine wrapper built around
        // it.
        services.AddSingleton(sp => new DravoLix.Core.TweakEngine.TweakEngine(
            sp.GetRequiredService<ITweakCatalog>(),
            sp.GetRequiredService<ITransactionStore>(),
            sp.GetRequiredService<ITweakJournal>(),
            sp.GetRequiredService<IRestorePointService>(),
            sp.GetRequiredService<ITelemetryService>()));
        // One BrokerClient serves tweaks, the trial identity, frame capture, updates, the watchdog
        // and the advisor.
        services.AddSingleton<IBrokerClient, BrokerClient>();
        // This compiles only because IBrokerClient is assignable to IBrokerAvailability. Both
        // names resolve to the same client instance.
        services.AddSingleton<IBrokerAvailability>(sp => sp.GetRequiredService<IBrokerClient>());
        services.AddSingleton<WatchdogPolicySync>();
        services.AddSingleton<IFrameCaptureRequester>(sp => new BrokerFrameCaptureRequester(sp.GetRequiredService<IBrokerClient>()));
        services.AddSingleton<ITweakEngine>(sp => new BrokeredTweakEngine(
            sp.GetRequiredService<DravoLix.Core.TweakEngine.TweakEngine>(),
            sp.GetRequiredService<IBrokerClient>()));
        services.AddSingleton<IWatchdogReportStore>(sp => new FileWatchdogReportStore(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<IWatchdogTierGate, LicenseWatchdogTierGate>();
        // WatchdogRun is shared by the session watchdog source and the upkeep bridge.
        services.AddSingleton(sp => new WatchdogRun(
            sp.GetRequiredService<ITweakEngine>(),
            sp.GetRequiredService<ITweakCatalog>(),
            sp.GetRequiredService<IWatchdogReportStore>(),
            sp.GetRequiredService<IWatchdogTierGate>(),
            log: sp.GetRequiredService<ILog>(),
            watchFilter: t => !t.NeedsElevation()));
        services.AddSingleton<ITweakStateStore>(sp => new FileTweakStateStore(sp.GetRequiredService<IAppPaths>()));
        // The catalog is built once per container. The engine, the watchdog, the checkup, the
        // session tracker and upkeep all see the same registered tweaks.
        services.AddSingleton<ITweakCatalog>(sp => BuildFullTweakCatalog(sp.GetRequiredService<ITweakStateStore>()));
    }

    /// <summary>
    /// Builds the full tweak catalog the engine operates on: the four applying catalogs (Latency, Windows, Network,
    /// Storage &amp; memory) plus the detect-only catalog.
    /// </summary>
    internal static ITweakCatalog BuildFullTweakCatalog(ITweakStateStore stateStore)
    {
        // The catalogs register in a fixed order: Latency, Windows, Network, Storage & memory,
        // then detect-only. Detect-only is the only one registered without the state store.
        var catalog = new TweakCatalog();
        LatencyTweakCatalog.RegisterAll(catalog, stateStore);
        WindowsTweakCatalog.RegisterAll(catalog, stateStore);
        NetworkTweakCatalog.RegisterAll(catalog, stateStore);
        StorageMemoryTweakCatalog.RegisterAll(catalog, stateStore);
        DetectOnlyTweakCatalog.RegisterAll(catalog);
        return catalog;
    }

    private static void AddAdvisor(IServiceCollection services)
    {
        // The advisor receives the broker client through its availability interface.
        services.AddSingleton<IAdvisor>(sp => new Core.Advisor.Advisor(broker: sp.GetRequiredService<IBrokerAvailability>()));
        services.AddSingleton<IScoreCalculator, ScoreCalculator>();
        services.AddSingleton<IAdvisorSystemContextProvider, AdvisorSystemContextProvider>();
        services.AddSingleton<ISystemProfileProvider, SystemProfileProvider>();
        services.AddSingleton<IAdvisorPercentileClient>(sp => new AdvisorPercentileClient(log: sp.GetRequiredService<ILog>()));
        services.AddSingleton<IAdvisorExplainClient>(sp => new AdvisorExplainClient(log: sp.GetRequiredService<ILog>()));
        services.AddSingleton<IAdvisorChatClient>(sp => new AdvisorChatClient(log: sp.GetRequiredService<ILog>()));
    }

    private static void AddModules(IServiceCollection services)
    {
        // ISuiteModule is registered four times. Resolving IEnumerable<ISuiteModule> yields Timer,
        // Stretch, Tune and Monitor in this order, while a single ISuiteModule resolve returns
        // MonitorModule.
        services.AddSingleton<ISuiteModule, TimerModule>();
        services.AddSingleton<ISuiteModule, StretchModule>();
        services.AddSingleton<ISuiteModule, TuneModule>();
        // Monitor's measurement history is placed before MonitorModule, but as with every
        // registration here, order does not matter for resolving.
        services.AddSingleton<IMonitorMeasurementHistoryStore>(sp =>
            new FileMonitorMeasurementHistoryStore(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<ISuiteModule, MonitorModule>();
    }

    private static void AddJobs(IServiceCollection services)
    {
        // JobRunner is built by constructor selection from these registrations. It presumably
        // consumes the IJob set registered at the end of this method.
        services.AddSingleton<JobRunner>();
        // Display/monitor service — detection layer 1; initialised as soon as it is created.
        services.AddSingleton<DisplayService>(sp =>
        {
            // The Win32 display API is passed as its shared Instance, not created anew.
            var svc = new DisplayService(Win32DisplayApi.Instance, sp.GetRequiredService<ILog>());
            svc.Initialize();
            return svc;
        });
        // Adapter-scaling service — detection layer 2; DetectVendor needs the primary device string the DisplayService found.
        services.AddSingleton<ScalingService>(sp =>
        {
            var svc = new ScalingService(Win32GpuAdapterProbe.Instance, Win32ScalingRegistryFacade.Instance);
            // Resolving DisplayService first makes sure its Initialize has run before
            // PrimaryDeviceString is read. Only then does the vendor detection run.
            svc.DetectVendor(sp.GetRequiredService<DisplayService>().PrimaryDeviceString);
            return svc;
        });
        // NVIDIA NvAPI service — detection layer 3; initialised as soon as it is created.
        services.AddSingleton<NvScalingService>(_ =>
        {
            // NvScalingService gets its own NvAPI facade and does not depend on DisplayService.
            var svc = new NvScalingService(new Win32NvApiFacade());
            svc.Initialize();
            return svc;
        });
        // EDID override service — detection layer 4; Initialize() needs the primary device NAME the DisplayService found.
        services.AddSingleton<EdidOverrideService>(sp =>
        {
            // The registry facade and the service each receive the shared log.
            var facade = new Win32EdidRegistryFacade(sp.GetRequiredService<ILog>());
            var svc = new EdidOverrideService(facade, sp.GetRequiredService<ILog>());
            // The device name, not the device string, is what this layer receives.
            svc.Initialize(sp.GetRequiredService<DisplayService>().PrimaryDeviceName);
            return svc;
        });
        // NVIDIA driver-side custom-display service — detection layer 5; Initialize() needs the primary device string the
        // DisplayService found (its DeviceString, not its DeviceName).
        services.AddSingleton<NvCustomDisplayService>(sp =>
        {
            // This layer uses the NVIDIA adapter registry facade and keys its initialisation off
            // the display's device string.
            var facade = new Win32NvidiaAdapterRegistryFacade(sp.GetRequiredService<ILog>());
            var svc = new NvCustomDisplayService(facade, sp.GetRequiredService<ILog>());
            svc.Initialize(sp.GetRequiredService<DisplayService>().PrimaryDeviceString);
            return svc;
        });
        // CustomResolutionCoordinator is built by constructor selection, so it receives whichever
        // of the detection-layer singletons its constructor asks for, already initialised.
        services.AddSingleton<CustomResolutionCoordinator>();
        // The guard schedules deferred actions through the shared Win32 scheduler instance.
        services.AddSingleton<AutoRevertGuard>(_ => new AutoRevertGuard(Win32DeferredActionScheduler.Instance));
        services.AddSingleton<IStretchTierPolicy, StretchTierPolicy>();
        // The resolution gate is read at each call rather than captured at startup, so a license state change made since boot
        // still takes effect on the next launch.
        services.AddSingleton<StretchAutoModeController>(sp => new StretchAutoModeController(
            sp.GetRequiredService<GameWatchList>(),
            sp.GetRequiredService<IGameProfileStore>(),
            sp.GetRequiredService<DisplayService>(),
            sp.GetRequiredService<ScalingService>(),
            sp.GetRequiredService<NvScalingService>(),
            sp.GetRequiredService<ITelemetryService>(),
            sp.GetRequiredService<ILog>(),
            profileLockPolicy: sp.GetRequiredService<IProfileLockPolicy>(),
            isResolutionEnabled: () => sp.GetRequiredService<ILicenseService>().CurrentStatus.HasRecurringPro()));
        services.AddSingleton<TimerResolutionService>(sp => new TimerResolutionService(Win32TimerResolutionApi.Instance, sp.GetRequiredService<ILog>()));
        // The Timer controller shares the game watch list, the profile store and the lock policy
        // with the Stretch controller.
        services.AddSingleton<TimerAutoModeController>(sp => new TimerAutoModeController(
            sp.GetRequiredService<GameWatchList>(),
            sp.GetRequiredService<IGameProfileStore>(),
            sp.GetRequiredService<TimerResolutionService>(),
            sp.GetRequiredService<ITelemetryService>(),
            sp.GetRequiredService<ILog>(),
            1d,
            profileLockPolicy: sp.GetRequiredService<IProfileLockPolicy>()));
        // Metric sources and gates the jobs consume.
        services.AddSingleton<IInputLagMetricSource, SleepOvershootMetricSource>();
        // DpcLatencyProbeAdapter is built by the container from its constructor parameters.
        services.AddSingleton<IDpcLatencyProbe, DpcLatencyProbeAdapter>();
        services.AddSingleton<IJobTweakGate, DravoLix.Modules.Tune.Licensing.TuneJobTweakGate>();
        // Frame-time sources are created through the broker client.
        services.AddSingleton<IFrameTimeMetricSourceFactory>(sp => new BrokeredFrameTimeSourceFactory(sp.GetRequiredService<IBrokerClient>()));
        services.AddSingleton<IEventLogSource, DravoLix.Core.Diagnostics.Impl.WindowsEventLogSource>();
        // IJob is registered four times. Consumers of IEnumerable<IJob> receive stretched
        // resolution, input lag, stutter check and crash diagnosis in this order.
        services.AddSingleton<IJob, StretchedResolutionJob>();
        services.AddSingleton<IJob, InputLagJob>();
        services.AddSingleton<IJob, StutterCheckJob>();
        services.AddSingleton<IJob, CrashDiagnosisJob>();
    }

    private static void AddSessions(IServiceCollection services)
    {
        // The session history store is shared by the game catalog, the trial summary counter, the
        // upkeep coordinator and the tracker.
        services.AddSingleton<IGameSessionHistoryStore>(sp => new FileGameSessionHistoryStore(
            sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()));
        // The watchdog activity source pairs the broker client with the shared WatchdogRun.
        services.AddSingleton<IWatchdogActivitySource>(sp => new WatchdogActivitySource(
            sp.GetRequiredService<IBrokerClient>(), sp.GetRequiredService<WatchdogRun>(), sp.GetRequiredService<ILog>()));
        services.AddSingleton(sp =>
        {
            // Building the tracker resolves most of the graph: the watch list, the profiles, the
            // license, the tweak catalog, frame capture, watchdog activity and the game catalog.
            var tracker = new GameSessionTracker(
                sp.GetRequiredService<GameWatchList>(),
                sp.GetRequiredService<IGameProfileStore>(),
                sp.GetRequiredService<IGameSessionHistoryStore>(),
                sp.GetRequiredService<ITweakCatalog>(),
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<ILicenseService>(),
                sp.GetRequiredService<ITelemetryService>(),
                sp.GetRequiredService<ILog>(),
                sp.GetRequiredService<IFrameCaptureRequester>(),
                watchdog: sp.GetRequiredService<IWatchdogActivitySource>(),
                gameCatalog: sp.GetRequiredService<IGameCatalog>());
            // Resolving the two controllers here builds them along with their detection layers.
            // The handlers are attached once, because the tracker is a singleton and this factory
            // runs only once.
            sp.GetRequiredService<TimerAutoModeController>().GameProfileApplied += tracker.RecordTimerApplied;
            sp.GetRequiredService<StretchAutoModeController>().GameProfileApplied += tracker.RecordStretchApplied;
            // A finished session's sample feeds the checkup; the coordinator is resolved lazily on the first sample.
            CheckupCoordinator? checkup = null;
            // The captured local persists across invocations. The first sample resolves the
            // coordinator, and later samples reuse that same instance.
            tracker.SampleCaptured += (exe, sample) =>
            {
                checkup ??= sp.GetRequiredService<CheckupCoordinator>();
                checkup.TryAcceptSessionSample(exe, sample);
            };
            return tracker;
        });
        services.AddSingleton<ICheckupReportStore>(sp => new FileCheckupReportStore(
            sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()));
        // The coordinator's last dependencies, IReportShareClient and IGameDiscovery, come from
        // the share client registered after it and from the discovery singleton.
        services.AddSingleton(sp => new CheckupCoordinator(
            sp.GetRequiredService<ISystemProfileProvider>(),
            sp.GetRequiredService<ITweakCatalog>(),
            sp.GetRequiredService<IAdvisor>(),
            sp.GetRequiredService<IFrameCaptureRequester>(),
            sp.GetRequiredService<ITweakEngine>(),
            sp.GetRequiredService<ILicenseService>(),
            sp.GetRequiredService<ICheckupReportStore>(),
            sp.GetRequiredService<ITelemetryService>(),
            sp.GetRequiredService<ILog>(),
            null,
            sp.GetRequiredService<IReportShareClient>(),
            sp.GetRequiredService<IGameDiscovery>()));
        // The share client is registered after the coordinator that needs it. This works because
        // resolution is deferred until first use.
        services.AddSingleton<IReportShareClient>(sp => new ReportShareClient(null, sp.GetRequiredService<ILog>()));
    }

    private static void AddAutoUpdate(IServiceCollection services)
    {
        // MainWindowPresence is one shared instance, and the update coordinator reads its
        // IsVisible.
        services.AddSingleton<MainWindowPresence>();
        // Updates are installed through the broker.
        services.AddSingleton<IUpdateInstaller>(sp => new BrokerUpdateInstaller(sp.GetRequiredService<IBrokerClient>()));
        // Building the update coordinator also builds the session tracker and its dependencies.
        services.AddSingleton(sp =>
        {
            var presence = sp.GetRequiredService<MainWindowPresence>();
            var tracker = sp.GetRequiredService<GameSessionTracker>();
            var profiles = sp.GetRequiredService<IGameProfileStore>();
            // The job view is captured in the closure and stays null until the first moment is
            // sampled.
            JobViewModel? jobView = null;
            return new AutoUpdateCoordinator(
                sp.GetRequiredService<IUpdateService>(),
                sp.GetRequiredService<IUpdateInstaller>(),
                sp.GetRequiredService<ISettingsStore>(),
                sp.GetRequiredService<ITelemetryService>(),
                sp.GetRequiredService<ILog>(),
                moment: () =>
                {
                    // Resolved lazily: the moment is sampled by the background update check, which can run before DI has
                    // constructed the job view.
                    jobView ??= sp.GetRequiredService<JobViewModel>();
                    // A moment holds three values: whether the main window is visible, whether a
                    // game is running and whether a job is active. Because of the ||, the process
                    // probe runs only when the tracker has no active session.
                    return new UpdateMoment(
                        presence.IsVisible,
                        tracker.HasActiveSession || AnyKnownGameRunning(profiles),
                        jobView.IsActive);
                });
        });
    }

    /// <summary>True when the exe of any known game, stretch preset or stored game profile is running right now.</summary>
    private static bool AnyKnownGameRunning(IGameProfileStore profiles)
    {
        // The current process names are read fresh on every call. The result is never cached
        // between calls.
        IReadOnlyCollection<string> running = Win32RunningProcessProbe.Instance.GetRunningExeNames();
        // With no running processes nothing can match, so the profile store is not even loaded.
        if (running.Count == 0)
        {
            return false;
        }

        IEnumerable<string> storedExes;
        // If the profiles cannot be loaded, the check continues with only the built-in game lists.
        // Load runs inside the try, but the Select projection is lazy and runs later, when Any
        // enumerates it.
        try
        {
            storedExes = profiles.Load().Select(p => p.ExeName);
        }
        catch
        {
            storedExes = [];
        }

        // Candidates are checked in order: known games, then stretch presets, then stored
        // profiles. Any stops at the first running match. Each candidate is lowercased before the
        // lookup, so "Game.EXE" is looked up as "game.exe".
        return KnownGames.All.SelectMany(g => g.ExeNames)
            .Concat(StretchGamePresets.AllExeNames)
            .Concat(storedExes)
            .Any(exe => running.Contains(exe.ToLowerInvariant()));
    }

    private static void AddUpkeep(IServiceCollection services)
    {
        // Adapter over the Tune module's GPU driver probe.
        services.AddSingleton<IGpuDriverReader>(_ =>
            new TuneGpuDriverReader(DravoLix.Modules.Tune.Tweaks.DetectOnly.Support.WmiGpuDriverProbe.Instance));
        // The Windows build reader and the game version source share the same Win32 registry
        // facade instance.
        services.AddSingleton<IWindowsBuildReader>(_ => new WindowsBuildReader(Win32RegistryFacade.Instance));
        services.AddSingleton<IGameVersionReader>(_ =>
            new GameVersionReader(new FileSystemGameVersionSource(Win32RegistryFacade.Instance)));
        // Machine-change detection: state store + detector + the local log.
        services.AddSingleton(sp => new MachineStateStore(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()));
        // The detector compares the current Windows build, GPU driver and game versions against
        // the state kept in MachineStateStore. The games come from the shared game catalog.
        services.AddSingleton(sp => new MachineChangeDetector(
            windows: sp.GetRequiredService<IWindowsBuildReader>(),
            gpus: sp.GetRequiredService<IGpuDriverReader>(),
            sp.GetRequiredService<IGameVersionReader>(),
            catalog: sp.GetRequiredService<IGameCatalog>(),
            store: sp.GetRequiredService<MachineStateStore>(),
            log: sp.GetRequiredService<ILog>()));
        // UpkeepLog is the same instance that the trial summary counter reads.
        services.AddSingleton(sp => new UpkeepLog(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()));
        services.AddSingleton(sp => new FeedClient(
            null,
            sp.GetRequiredService<IAppPaths>(),
            sp.GetRequiredService<ILog>()));
        // The bridge gives upkeep access to the broker client, the shared WatchdogRun and the
        // watchdog report store.
        services.AddSingleton<IUpkeepWatchdogBridge>(sp => new UpkeepWatchdogBridge(
            sp.GetRequiredService<IBrokerClient>(), sp.GetRequiredService<WatchdogRun>(), sp.GetRequiredService<ILog>(), sp.GetRequiredService<IWatchdogReportStore>()));
        // The coordinator gathers detection, the log, the feed, the catalog, session history and
        // the watchdog bridge, and exposes them as one upkeep service.
        services.AddSingleton(sp => new UpkeepCoordinator(
            sp.GetRequiredService<MachineChangeDetector>(),
            sp.GetRequiredService<UpkeepLog>(),
            sp.GetRequiredService<FeedClient>(),
            sp.GetRequiredService<IGameCatalog>(),
            sp.GetRequiredService<IGameSessionHistoryStore>(),
            sp.GetRequiredService<IUpkeepWatchdogBridge>(),
            sp.GetRequiredService<ILicenseService>(),
            sp.GetRequiredService<ISettingsStore>(),
            sp.GetRequiredService<ITweakCatalog>(),
            sp.GetRequiredService<ITelemetryService>(),
            sp.GetRequiredService<ILog>()));
        // IUpkeepService is forwarded to the coordinator, so the news view and the card presenter
        // share one instance.
        services.AddSingleton<IUpkeepService>(sp => sp.GetRequiredService<UpkeepCoordinator>());
        // The news view gets the same TrialCardViewModel singleton that the trial registrations
        // build.
        services.AddSingleton(sp => new NewsViewModel(
            sp.GetRequiredService<IUpkeepService>(),
            sp.GetRequiredService<ILicenseService>(),
            sp.GetRequiredService<ITelemetryService>(),
            trialCard: sp.GetRequiredService<TrialCardViewModel>()));
    }

    private static void AddViewModels(IServiceCollection services)
    {
        // These view models are singletons built by constructor selection. A page keeps its state
        // for the life of the container.
        services.AddSingleton<DashboardViewModel>();
        // Tools — the flyout page for cross-module utilities that don't belong to one module's settings.
        services.AddSingleton<ToolsViewModel>();
        // Tweaks — the global, cross-module tweak page (its flyout entry).
        services.AddSingleton<TweaksViewModel>();
        // Profiles — the stretch GPU-profile page (flyout entry).
        services.AddSingleton<ProfilesViewModel>();
        services.AddSingleton<HomeViewModel>();
        services.AddSingleton<HistoryViewModel>();
        services.AddSingleton<JobViewModel>();
        services.AddSingleton<JobPickerViewModel>();
        services.AddSingleton<CheckupViewModel>();
        services.AddSingleton<MainViewModel>();
        // Each resolve creates a new FeedbackViewModel, unlike every other registration in this
        // class.
        services.AddTransient<FeedbackViewModel>();   // a fresh instance each time it is opened
    }

    /// <summary>
    /// Starts the shell services that run by themselves once the main window exists; the program's
    /// start calls this once, on the UI thread. <paramref name="showMainWindow"/> brings the main
    /// window up; the cards use it to open their page.
    /// </summary>
    public static void StartShellServices(this IServiceProvider sp, Dispatcher dispatcher, Action showMainWindow)
    {
        // These services are resolved eagerly, which builds MainViewModel and the session tracker
        // before any presenter starts.
        var settings = sp.GetRequiredService<ISettingsStore>();
        var license = sp.GetRequiredService<ILicenseService>();
        var telemetry = sp.GetRequiredService<ITelemetryService>();
        var log = sp.GetRequiredService<ILog>();
        var main = sp.GetRequiredService<MainViewModel>();
        var tracker = sp.GetRequiredService<GameSessionTracker>();
        // open returns a new Action for a page name. For example, open("news") first shows the
        // main window and then executes NavigateCommand with "news".
        Action open(string page) => () =>
        {
            showMainWindow();
            main.NavigateCommand.Execute(page);
        };

        // Startup registration is synced with the current settings before anything else starts.
        sp.GetRequiredService<IStartupRegistration>().Sync();
        // The connection runs without being awaited. ConnectBrokerAsync catches its own
        // exceptions, so a failed probe does not reach this caller. If ITweakEngine is not a
        // BrokeredTweakEngine, the cast gives null and the history refresh is skipped.
        _ = ConnectBrokerAsync(sp.GetRequiredService<IBrokerClient>(), sp.GetRequiredService<WatchdogPolicySync>(),
            sp.GetRequiredService<ITweakEngine>() as BrokeredTweakEngine, telemetry, log);
        // The trial card presenter receives the same counting delegate that the trial card view
        // model uses. Opening it shows only the main window, without navigating.
        new TrialCardPresenter(sp.GetRequiredService<ITrialService>(), settings, license, telemetry, log, dispatcher,
            sp.GetRequiredService<System.Func<DateTimeOffset, DateTimeOffset, TrialActivityCounts>>(), showMainWindow).Start();
        // The upkeep presenter is kept in a local because the session-end handler below also uses
        // it.
        var upkeepCards = new UpkeepCardPresenter(sp.GetRequiredService<IUpkeepService>(), settings, license, telemetry, log,
            dispatcher, open("news"));
        upkeepCards.Start();
        // The session card presenter receives two callbacks: one that only shows the window, and
        // one that shows it and opens "checkup".
        new SessionCardPresenter(tracker, sp.GetRequiredService<CheckupCoordinator>(), license, telemetry, log, dispatcher,
            showMainWindow, open("checkup")).Start();
        // The monthly upkeep card is offered at each game exit; it shows once per month.
        tracker.SessionEnded += _ => upkeepCards.TryShowMonthly("game_exit");
        // A game exit refreshes Upkeep too; the coordinator fetches the feed for it only when due.
        tracker.SessionEnded += ended => _ = sp.GetRequiredService<IUpkeepService>().RefreshAsync("session", CancellationToken.None);
    }

    /// <summary>
    /// Probes the service, waiting while Windows is still starting it, reports what it found and
    /// hands a reachable service the watchdog policy, and reads the service's transaction history.
    /// </summary>
    private static async Task ConnectBrokerAsync(IBrokerClient broker, WatchdogPolicySync policy, BrokeredTweakEngine? engine,
        ITelemetryService telemetry, ILog log)
    {
        // ConfigureAwait(false) means the code after each await may run off the UI thread.
        try
        {
            // The wait retries the connection while the service reports that it is still starting,
            // and stops when Budget runs out. It returns the final status together with the time
            // it waited.
            var (status, waited) = await BrokerStartupWait.ConnectAsync(
                () => broker.ConnectAsync(), BrokerStartupWait.IsServiceStartPending, delay => Task.Delay(delay),
                BrokerStartupWait.Budget, BrokerStartupWait.Interval).ConfigureAwait(false);
            // Waited seconds are truncated by the int cast. For example, a wait of 2.9 seconds is
            // reported as 2.
            telemetry.Track("broker_status", new
            {
                status = BrokerStatusTelemetryNames.ForStatus(status), waitedSeconds = (int)waited.TotalSeconds,
            });
            // The policy sync starts once the probe has returned and runs in the background, not
            // awaited.
            policy.SyncInBackground();
            // History then lists the machine-wide transactions of earlier runs, so they can be reverted.
            if (engine is not null) await engine.RefreshMachineHistoryAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. Nothing is rethrown, because the caller
            // discards the task.
            log.Line("[broker] startup probe failed: " + ex.Message);
        }
    }
}
