using System.Windows;
using DravoLix.Core.Platform;
using DravoLix.Shell.Services;
using DravoLix.Shell.ViewModels;

namespace DravoLix.Shell.Views;

/// <summary>The feedback dialog over <see cref="FeedbackViewModel"/>.</summary>
public partial class FeedbackWindow : Window
{
    public FeedbackWindow(FeedbackViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>
    /// Shows the dialog modally, optionally prefilled with a message and a kind ("bug", …).
    /// <paramref name="source"/> names where it was opened from and is recorded with the opening.
    /// </summary>
    public static void ShowDialogFor(
        IFeedbackService feedback,
        ITelemetryService telemetry,
        string? prefill = null,
        string kind = "feedback",
        string source = "rail")
    {
        var viewModel = new FeedbackViewModel(feedback, telemetry);
        if (prefill is not null)
        {
            viewModel.Prefill(prefill, kind);
        }

        telemetry.Track("suite_feedback_opened", new { source });
        var window = new FeedbackWindow(viewModel);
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
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
