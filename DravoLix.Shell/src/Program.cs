using DravoLix.Shell.Service;

namespace DravoLix.Shell;

/// <summary>
/// The entry point of DravoLix.exe. The same executable is the desktop program and the broker
/// service: with <see cref="ServiceSwitch"/> it runs the service host, otherwise the WPF app.
/// </summary>
public static class Program
{
    /// <summary>The command-line switch the service is installed with.</summary>
    public const string ServiceSwitch = "--service";

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains(ServiceSwitch, StringComparer.OrdinalIgnoreCase))
        {
            return ServiceHost.Run(args);
        }

        var app = new App(args);
        app.InitializeComponent();
        return app.Run();
    }
}
