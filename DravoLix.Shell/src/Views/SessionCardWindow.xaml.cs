using System.Windows;
using DravoLix.Core.Sessions;

namespace DravoLix.Shell.Views;

/// <summary>
/// The small card in the corner of the screen that the card presenters show: a title, a
/// subtitle and the lines of a <see cref="SessionCardContent"/>, with Open and Pro actions.
/// </summary>
public partial class SessionCardWindow : Window
{
    private bool _dismissed;

    public SessionCardWindow(SessionCardContent content)
    {
        InitializeComponent();
        DataContext = content;
        OpenButton.Content = content.OpenLabel ?? "Open";
        ProButton.Content = content.ProLabel ?? "Get Pro";
        DismissButton.Content = content.DismissLabel ?? "Close";
        ProButton.Visibility = content.OffersPro ? Visibility.Visible : Visibility.Collapsed;
        // The window's own close box dismisses the card as the Close button does.
        Closing += (_, _) => Dismiss("closed");
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
    }

    /// <summary>The user wants to open what the card is about.</summary>
    public event Action? OpenRequested;

    /// <summary>The user chose the card's Pro action.</summary>
    public event Action? ProRequested;

    /// <summary>The card went away without an action; carries how ("closed", "superseded").</summary>
    public event Action<string>? Dismissed;

    /// <summary>Closes this card because a newer one takes its place.</summary>
    public void Supersede()
    {
        Dismiss("superseded");
        Close();
    }

    private void Dismiss(string how)
    {
        if (_dismissed)
        {
            return;
        }

        _dismissed = true;
        Dismissed?.Invoke(how);
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        _dismissed = true;
        OpenRequested?.Invoke();
        Close();
    }

    private void OnProClick(object sender, RoutedEventArgs e)
    {
        _dismissed = true;
        ProRequested?.Invoke();
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
