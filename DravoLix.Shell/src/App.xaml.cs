using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using DravoLix.Core.Jobs;
using DravoLix.Core.Licensing.Impl;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;
using DravoLix.Core.Sessions;
using DravoLix.Core.Updates;
using DravoLix.Core.Upkeep;
using DravoLix.Shell.Composition;
using DravoLix.Shell.Services;
using DravoLix.Shell.ViewModels;
using DravoLix.Shell.Views;

namespace DravoLix.Shell;

/// <summary>
/// The desktop program: builds the container, shows <see cref="MainWindow"/> over
/// <see cref="MainViewModel"/>, starts the parts that run by themselves and routes the command line.
/// </summary>
public partial class App : Application
{
    /// <summary>The tray relaunch after an update: start without showing the window.</summary>
    public const string BackgroundArgument = "--background";

    private readonly string[] _args;
    private ServiceProvider? _services;

    public App(string[] args)
    {
        _args = args;
    }

    /// <summary>The app's container, for the dialogs that open from anywhere.</summary>
    public static IServiceProvider? Services { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _services = new ServiceCollection().AddDravoLixShell().BuildServiceProvider();
        Services = _services;
        var log = _services.GetRequiredService<ILog>();
        ArmCrashFilter(log);

        // The licence (and with it the trial) is read before any page asks for CurrentStatus.
        var license = _services.GetRequiredService<LicenseService>();
        license.Initialize();
        var trial = _services.GetRequiredService<TrialService>();

        var main = _services.GetRequiredService<MainViewModel>();
        var window = new MainWindow(main);
        MainWindow = window;
        var presence = _services.GetRequiredService<MainWindowPresence>();
        window.IsVisibleChanged += (_, _) => presence.IsVisible = window.IsVisible;
        if (!_args.Contains(BackgroundArgument, StringComparer.Ordinal))
        {
            window.Show();
        }

        _ = StartAsync(license, trial, main, log);
        RouteCommandLine(main, log);
    }

    /// <summary>
    /// Starts everything that runs by itself, each through the call its own code offers. Each part
    /// is started on its own, so one that fails is logged and the others still start.
    /// </summary>
    private async Task StartAsync(LicenseService license, TrialService trial, MainViewModel main, ILog log)
    {
        var services = _services!;

        async Task Run(string part, Func<Task> start)
        {
            try
            {
                await start().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                log.Line($"[app] starting {part} failed: {ex}");
            }
        }

        // The local engine reads its history and recovers a transaction a crash left open.
        await Run("tweak engine", () => services.GetRequiredService<DravoLix.Core.TweakEngine.TweakEngine>().InitializeAsync()).ConfigureAwait(true);
        await Run("trial", () =>
        {
            trial.StartTicking();
            _ = trial.CheckAsync();
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        var revalidation = Run("licence", () => license.RevalidateAtStartupAsync());
        // The startup entry, the broker probe (which hands a reachable service the watchdog policy)
        // and the trial, upkeep and session cards; the cards listen before the tracker and the
        // upkeep coordinator start.
        await Run("shell services", () =>
        {
            services.StartShellServices(Dispatcher, ShowMainWindow);
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        await Run("sessions", () =>
        {
            // Resolving the tracker also creates both auto-mode controllers and joins them to it.
            services.GetRequiredService<GameSessionTracker>().Start();
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        // The modules restore the Auto Mode the user left on (timer and stretch), which a start at
        // sign-in is for; the tools page would otherwise initialize them only when first opened.
        var modules = Run("modules", () => services.GetRequiredService<ToolsViewModel>().EnsureInitializedAsync());
        await Run("upkeep", () =>
        {
            services.GetRequiredService<UpkeepCoordinator>().Start();
            return Task.CompletedTask;
        }).ConfigureAwait(true);
        await Run("updates", async () =>
        {
            var autoUpdate = services.GetRequiredService<AutoUpdateCoordinator>();
            autoUpdate.ReadyToInstall += version => Dispatcher.InvokeAsync(() => main.ShowUpdateReady(version));
            autoUpdate.ShutdownRequested += _ => Dispatcher.InvokeAsync(Shutdown);
            var checkedAtStart = await main.CheckForUpdatesAsync().ConfigureAwait(true);
            autoUpdate.Start(checkedAtStart);
        }).ConfigureAwait(true);
        await modules.ConfigureAwait(true);
        await revalidation.ConfigureAwait(true);
    }

    private void ShowMainWindow()
    {
        MainWindow?.Show();
        MainWindow?.Activate();
    }

    /// <summary>
    /// A <c>dravolix://job/…</c> link opens the job; <c>--elevated-restart</c> resumes the job that
    /// asked for administrator rights; <c>--after-update=</c> (or a relaunch request the update
    /// left behind) reports an update that didn't take.
    /// </summary>
    private void RouteCommandLine(MainViewModel main, ILog log)
    {
        var services = _services!;
        var link = _args.FirstOrDefault(a => a.StartsWith("dravolix:", StringComparison.OrdinalIgnoreCase));
        if (link is not null)
        {
            main.HandleActivation(link);
        }

        if (_args.Contains(ProcessElevationRelauncher.ElevatedRestartArgument, StringComparer.Ordinal)
            && services.GetRequiredService<JobViewModel>().TryTakeElevatedResume(out var request, out var values))
        {
            _ = ResumeJobAsync(main, request, values, log);
        }

        var paths = services.GetRequiredService<IAppPaths>();
        // The service writes the request into its staging folder, "updates" under the machine data.
        var target = UpdateRelauncher.FindAfterUpdateTarget(_args)
            ?? new FileUpdateRelaunchStore(Service.ServiceRegistrationService.StagingDirectory(paths), log).TryTake()?.TargetVersion;
        var current = services.GetRequiredService<IUpdateService>().CurrentVersion;
        if (target is not null && !string.Equals(target, current, StringComparison.Ordinal))
        {
            main.ShowUpdateDidNotApply(target);
        }
    }

    private static async Task ResumeJobAsync(MainViewModel main, JobRequest request, Dictionary<string, string> values, ILog log)
    {
        try
        {
            await main.ResumeJobAsync(request, values).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            log.Line($"[jobs] resume after the elevated restart failed: {ex}");
        }
    }

    /// <summary>Records an exception nothing else caught; the trial's timer needs this armed first.</summary>
    private void ArmCrashFilter(ILog log)
    {
        DispatcherUnhandledException += (_, e) => log.Line($"[app] unhandled: {e.Exception}");
        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Line($"[app] unhandled: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log.Line($"[app] unobserved: {e.Exception}");
            e.SetObserved();
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.GetService<AutoUpdateCoordinator>()?.Dispose();
        _services?.Dispose();
        base.OnExit(e);
    }
}
