namespace DravoLix.Core.Platform;

/// <summary>Sends the in-app feedback form (a message, its kind tag and optional contact details).</summary>
public interface IFeedbackService
{
    /// <summary>True once the feedback was handed on; false when it could not be sent.</summary>
    Task<bool> SendAsync(string message, string kind, string? contact);
}
