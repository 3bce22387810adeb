namespace DravoLix.Modules.Tune.Tweaks.Windows.Support;

/// <summary>Abstracts the startup-items enumeration.</summary>
public interface IStartupItemsFacade
{
    /// <summary>Returns the current startup-items reading.</summary>
    StartupItemsReading TryEnumerate();
}

/// <summary>Scope a startup entry is registered in.</summary>
public enum StartupItemScope
{
    /// <summary>Registered for all users.</summary>
    AllUsers = 1,

    /// <summary>Registered for the current user only.</summary>
    CurrentUser = 0,
}
