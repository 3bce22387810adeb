using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using DravoLix.Core.Broker;
using DravoLix.Core.Platform;
using DravoLix.Core.Platform.Impl;

namespace DravoLix.Shell.Service;

/// <summary>
/// The DravoLix service-mode host: a Windows Service that owns privileged operations
/// over a named pipe, so the GUI runs unprivileged.
/// </summary>
internal static class ServiceHost
{
    public const string ServiceName = "DravoLixBroker";

    /// <summary>
    /// Environment variable naming the runtime extraction base. At startup it must point at the
    /// protected runtime folder inside the machine data folder, otherwise the service refuses to start.
    /// </summary>
    public const string ExtractBaseDirVariable = "DOTNET_BUNDLE_EXTRACT_BASE_DIR";

    /// <summary>The service's run journal (machine scope), read by the installer/uninstaller.</summary>
    public static string JournalPath(string machineDataDirectory)
        => RunJournal.PathIn(machineDataDirectory, "service-run.json");

    public static int Run(string[] args)
    {
        // Only a real service run keeps a journal; a console run records nothing.
        bool asService = WindowsServiceHelpers.IsWindowsService();
        var journal = asService ? new RunJournal(JournalPath(new AppPaths().MachineDataDirectory)) : null;
        if (asService && !StartupIsSafe(out string? refusal, out bool folderSecure))
        {
            // A machine folder that could NOT be secured is no place to record the crash, so
            // nothing is written in that case. An unexpected extraction base is still inside the
            // secured folder and records normally.
            if (folderSecure)
            {
                // The journal is non-null here because this branch requires asService.
                journal!.Begin(AppVersion.Resolve(), background: false, nowUtc: DateTimeOffset.UtcNow);
                journal.MarkEnded("unsafe_startup", DateTimeOffset.UtcNow, refusal);
            }
            return 1;
        }

        // Record the attempt before ANYTHING can throw, so even a host-construction or first-use
        // crash leaves evidence for the installer and the uninstaller.
        journal?.Begin(AppVersion.Resolve(), background: false, nowUtc: DateTimeOffset.UtcNow);
        if (journal is not null)
        {
            // This records crashes on any thread, including those after the host has started,
            // which the catch below cannot see.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                journal.MarkCrash(e.ExceptionObject, DateTimeOffset.UtcNow, "crash");
        }
        try
        {
            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);
            if (journal is not null)
            {
                // The entry point recorded the attempt BEFORE the host was built so a host-build crash
                // is visible too; this registers that same handle so the hosted recorder finalises the
                // record and exposes it to the rest of DI.
                builder.Services.AddSingleton(journal);
                builder.Services.AddHostedService<ServiceRunRecorder>();
            }
            ServiceRegistrationService.AddDravoLixService(builder.Services);
            builder.Services.AddHostedService<BrokerServer>();
            builder.Services.AddHostedService<Watchdog>();
            // Run blocks until the host stops, so service_stopped is recorded only after a normal
            // shutdown.
            builder.Build().Run();
            journal?.MarkEnded("service_stopped", DateTimeOffset.UtcNow);
            return 0;
        }
        catch (Exception ex)
        {
            // The crash is recorded before rethrowing, so the process still fails with the
            // original exception.
            journal?.MarkCrash(ex, DateTimeOffset.UtcNow, "crash");
            throw;
        }
    }

    /// <summary>
    /// Verifies, BEFORE the host loads anything from disk, that the machine data folder is secure
    /// and that the runtime extractor was redirected into that folder. <paramref name="folderSecure"/>
    /// reports whether the machine folder itself was proven secure.
    /// </summary>
    private static bool StartupIsSafe(out string? refusal, out bool folderSecure)
    {
        var paths = new AppPaths();
        string machine = paths.MachineDataDirectory;

        MachineDataGuardResult guard = MachineDataDirectoryGuard.EnsureSecure(machine);
        var messages = guard.Messages.Select(m => "[service-startup] " + m).ToList();

        bool extractDirOk = MachineDataDirectoryGuard.IsExpectedExtractionBase(
            Environment.GetEnvironmentVariable(ExtractBaseDirVariable),
            Path.Combine(machine, "runtime"));
        if (!extractDirOk)
            messages.Add("[service-startup] " + ExtractBaseDirVariable
                + " is not the protected runtime folder - refusing to start");

        if (!guard.Secure)
            messages.Add("[service-startup] machine data folder could not be secured - refusing to start");
        // The guard can report messages even when it succeeds, but nothing is logged unless the
        // folder is secure, matching the journal rule in Run.
        if (guard.Secure && messages.Count > 0)
            TryWriteStartupLog(messages);

        folderSecure = guard.Secure;
        // When both checks fail, machine_folder is reported, because an unsecured folder is the
        // more basic refusal.
        refusal = !guard.Secure ? "machine_folder" : !extractDirOk ? "extraction_dir" : null;
        return guard.Secure && extractDirOk;
    }

    private static void TryWriteStartupLog(IEnumerable<string> messages)
    {
        try
        {
            var log = new FileLog(new MachineScopedAppPaths(new AppPaths()));
            foreach (string message in messages)
                log.Line(message);
        }
        catch
        {
            // Logging must never abort startup.
        }
    }
}
