using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using DravoLix.Core.Licensing;
using DravoLix.Core.Licensing.Purchase;
using DravoLix.Core.Licensing.Trial;
using DravoLix.Core.Platform;
using DravoLix.Shell.Helpers;
using DravoLix.Shell.ViewModels;

namespace DravoLix.Shell.Views;

/// <summary>The License dialog over <see cref="LicenseViewModel"/>: plan, purchase, key activation.</summary>
public partial class LicenseWindow : Window
{
    private readonly LicenseViewModel _viewModel;

    public LicenseWindow(LicenseViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Closed += (_, _) => _viewModel.OnWindowClosed();
    }

    /// <summary>
    /// Shows the dialog modally for the given upsell <paramref name="surface"/>. The plans, the
    /// claim poller and the trial come from the app's container. <paramref name="onActivated"/>
    /// runs after the dialog closes when the licence state changed while it was open.
    /// </summary>
    public static void ShowDialogFor(ILicenseService license, ITelemetryService telemetry, string surface, Action onActivated)
    {
        var services = App.Services;
        var viewModel = new LicenseViewModel(
            license,
            telemetry,
            surface,
            services?.GetService<PlansClient>(),
            services?.GetService<ClaimPoller>(),
            services?.GetService<ITrialService>(),
            LinkOpener.Open,
            services?.GetService<ILog>());
        var before = license.CurrentStatus;
        var window = new LicenseWindow(viewModel);
        var owner = Application.Current?.MainWindow;
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
        if (!Equals(before, license.CurrentStatus))
        {
            onActivated();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
