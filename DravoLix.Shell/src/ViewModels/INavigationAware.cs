namespace DravoLix.Shell.ViewModels;

/// <summary>
/// A page view model that wants to know when the main window shows it; <see cref="MainViewModel"/>
/// calls <see cref="OnNavigatedTo"/> each time the page becomes the current page.
/// </summary>
public interface INavigationAware
{
    /// <summary>The page has just been shown.</summary>
    void OnNavigatedTo();
}
