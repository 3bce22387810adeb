using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DravoLix.Core.Broker;
using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.Stretch;
using DravoLix.Core.Stretch.Support;
using DravoLix.Core.TweakEngine;
using DravoLix.Core.Updates;
using DravoLix.Core.Watchdog;
using DravoLix.Shell.Composition;

namespace DravoLix.Shell.Service;

/// <summary>
/// The service's DI container: machine-scoped platform services, the real tweak engine over the same
/// catalog the program builds, the service's watchdog, and the broker's dispatcher with its ops.
/// </summary>
internal static class ServiceRegistrationService
{
    public static IServiceCollection AddDravoLixService(this IServiceCollection services)
    {
        // Everything the service keeps lives in the protected machine data folder.
        services.AddSingleton<IAppPaths>(_ => new MachineScopedAppPaths(new AppPaths()));
        services.AddSingleton<ILog>(sp => new FileLog(sp.GetRequiredService<IAppPaths>()));

        services.AddSingleton<IRestorePointService, RestorePointService>();
        services.AddSingleton<ITransactionStore>(sp => new FileTransactionStore(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<ITweakJournal>(sp => new FileTweakJournal(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<ITweakStateStore>(sp => new FileTweakStateStore(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<ITweakCatalog>(sp =>
        {
            var stateStore = sp.GetRequiredService<ITweakStateStore>();
            var catalog = ServiceRegistration.BuildFullTweakCatalog(stateStore);
            // The diagnostic tweak that proves the service can apply and revert machine-wide writes.
            catalog.Register(BrokerSelfTest.Create(stateStore));
            return catalog;
        });
        services.AddSingleton(sp => new TweakEngine(
            sp.GetRequiredService<ITweakCatalog>(),
            sp.GetRequiredService<ITransactionStore>(),
            sp.GetRequiredService<ITweakJournal>(),
            sp.GetRequiredService<IRestorePointService>()));
        services.AddSingleton<ITweakEngine>(sp => sp.GetRequiredService<TweakEngine>());
        // Registered before the pipe server, so history is loaded and a batch a crash left half
        // applied is rolled back before the first request is served.
        services.AddHostedService<ServiceStartup>();

        // The service watches only the tweaks that need elevation; the program's own pass covers the rest.
        services.AddSingleton<IWatchdogReportStore>(sp => new FileWatchdogReportStore(sp.GetRequiredService<IAppPaths>()));
        services.AddSingleton<IWatchdogPolicyStore>(sp => new FileWatchdogPolicyStore(sp.GetRequiredService<IAppPaths>(), restrictToAdministrators: true));
        services.AddSingleton(sp =>
        {
            var paths = sp.GetRequiredService<IAppPaths>();
            return new ServiceWatchdogTierGate(
                new ServiceLicenseVerifier(new LicenseApiClient(), new FileLicenseVerificationCache(paths, restrictToAdministrators: true)),
                new ServiceTrialVerifier(new TrialClient(), new FileTrialVerificationCache(paths, restrictToAdministrators: true)));
        });
        services.AddSingleton(sp => new WatchdogRun(
            sp.GetRequiredService<ITweakEngine>(),
            sp.GetRequiredService<ITweakCatalog>(),
            sp.GetRequiredService<IWatchdogReportStore>(),
            sp.GetRequiredService<ServiceWatchdogTierGate>(),
            sp.GetRequiredService<ILog>(),
            watchFilter: t => t.NeedsElevation()));
        services.AddSingleton<ServiceWatchdogOps>();

        // Updates are staged and installed from the service's own staging folder; after an install the
        // new service relaunches the program in the session that asked for it.
        services.AddSingleton<IUpdateRelaunchStore>(sp => new FileUpdateRelaunchStore(
            StagingDirectory(sp.GetRequiredService<IAppPaths>()), sp.GetRequiredService<ILog>()));
        services.AddSingleton(sp =>
        {
            var log = sp.GetRequiredService<ILog>();
            var relaunch = sp.GetRequiredService<IUpdateRelaunchStore>();
            return new UpdateStager(
                new UpdateService(log: log),
                new HttpUpdateDownloader(),
                new AuthenticodeSignatureVerifier(ProgramPath),
                new MsiInstallerLauncher(log),
                relaunch,
                () => UpdateRelauncher.TryRelaunch(relaunch, new Win32UserSessionLauncher(), ProgramPath, TimeProvider.System, log),
                StagingDirectory(sp.GetRequiredService<IAppPaths>()),
                AppVersion.Resolve(),
                log);
        });

        services.AddSingleton<IPipeClientIdentity, Win32PipeClientIdentity>();
        services.AddSingleton(sp => new BrokerRequestDispatcher(
            sp.GetRequiredService<ITweakEngine>(),
            sp.GetRequiredService<ITweakCatalog>(),
            AppVersion.Resolve(),
            stretchOps: new ServiceStretchOps(() => CreateCustomResolutionCoordinator(sp.GetRequiredService<ILog>())),
            watchdogOps: sp.GetRequiredService<ServiceWatchdogOps>(),
            frameCaptureOps: new FrameCaptureService(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<ILog>()),
            updateOps: sp.GetRequiredService<UpdateStager>(),
            trialIdOps: new ServiceTrialIdOps(sp.GetRequiredService<IAppPaths>().MachineDataDirectory)));
        return services;
    }

    /// <summary>The display services the custom-resolution routes need, detected as the program does.</summary>
    private static CustomResolutionCoordinator CreateCustomResolutionCoordinator(ILog log)
    {
        var display = new DisplayService(Win32DisplayApi.Instance, log);
        display.Initialize();
        var nvScaling = new NvScalingService(new Win32NvApiFacade());
        nvScaling.Initialize();
        var edid = new EdidOverrideService(new Win32EdidRegistryFacade(log), log);
        edid.Initialize(display.PrimaryDeviceName);
        var nvCustom = new NvCustomDisplayService(new Win32NvidiaAdapterRegistryFacade(log), log);
        nvCustom.Initialize(display.PrimaryDeviceString);
        return new CustomResolutionCoordinator(display, nvScaling, edid, nvCustom, log);
    }

    /// <summary>The program's executable: the service runs from the same file.</summary>
    private static string ProgramPath => Environment.ProcessPath ?? string.Empty;

    internal static string StagingDirectory(IAppPaths paths) => Path.Combine(paths.MachineDataDirectory, "updates");

    /// <summary>
    /// At start: loads the engine's history, rolling back what a crash left half applied; drops
    /// staging leftovers; and, after an update, relaunches the program for the session that installed it.
    /// </summary>
    private sealed class ServiceStartup(TweakEngine engine, UpdateStager stager, IUpdateRelaunchStore relaunch, ILog log) : IHostedService
    {
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            await engine.InitializeAsync(cancellationToken).ConfigureAwait(false);
            stager.CleanUpInstalled();
            UpdateRelauncher.TryRelaunch(relaunch, new Win32UserSessionLauncher(), ProgramPath, TimeProvider.System, log);
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
