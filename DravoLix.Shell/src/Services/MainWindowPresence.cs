/*
 * Shares a main-window visibility flag across threads through a volatile field.
 */
namespace DravoLix.Shell.Services;

public sealed class MainWindowPresence
{
    private volatile bool _isVisible;

    public bool IsVisible
    {
        get => _isVisible;
        set => _isVisible = value;
    }
}
