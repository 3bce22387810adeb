using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// A feedback kind the form can submit, as a display label paired with its stable wire tag.
/// </summary>
public sealed record FeedbackKind(string Label, string Tag);

/// <summary>
/// Backs the in-app feedback form: it holds the kind, message and optional contact details,
/// sends them through the <see cref="IFeedbackService"/>, and shows the outcome as a status line.
///
/// <para>On success the inputs disable and the Send command can no longer run, preventing a
/// double-submit.</para>
/// </summary>
public sealed partial class FeedbackViewModel : ObservableObject
{
    /// <summary>
    /// The maximum message length the form accepts when pre-filled.
    /// </summary>
    public const int MaxMessageLength = 5000;

    private const string ThankYouStatus = "Thanks — we got it.";
    private const string RetryStatus = "Couldn't send that. Check your connection and try again.";
    private const string SentEvent = "suite_feedback_sent";

    private readonly IFeedbackService _feedback;
    private readonly ITelemetryService _telemetry;

    public FeedbackViewModel(IFeedbackService feedback, ITelemetryService telemetry)
    {
        _feedback = feedback;
        _telemetry = telemetry;
        SelectedKind = Kinds[0];
    }

    /// <summary>
    /// The offered feedback kinds, in display order.
    /// </summary>
    public IReadOnlyList<FeedbackKind> Kinds { get; } =
    [
        new("Feedback", "feedback"),
        new("Bug", "bug"),
        new("Feature request", "feature"),
    ];

    /// <summary>The kind the form will submit, one of <see cref="Kinds"/> — "feedback" by default.</summary>
    [ObservableProperty] private FeedbackKind _selectedKind;

    /// <summary>
    /// The message to send. An empty or whitespace-only message keeps <see cref="SendCommand"/> disabled.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _message = string.Empty;

    /// <summary>The optional contact details ("" when none).</summary>
    [ObservableProperty] private string _contact = string.Empty;

    /// <summary>Whether a send is in flight.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSending;

    /// <summary>Whether a send succeeded; once set, the Send command stays disabled.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _isSent;

    /// <summary>The status line, empty until the first send.</summary>
    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>
    /// Whether the message and contact boxes accept input — false while a send is in flight
    /// or after a successful send.
    /// </summary>
    public bool InputsEnabled => !IsSending && !IsSent;

    /// <summary>
    /// InputsEnabled is computed, so the generated setter never announces it; without this line the
    /// boxes keep their old enabled state.
    /// </summary>
    partial void OnIsSendingChanged(bool value) => OnPropertyChanged(nameof(InputsEnabled));

    /// <summary>
    /// Same reason as for IsSending: a successful send must grey out the boxes through
    /// InputsEnabled.
    /// </summary>
    partial void OnIsSentChanged(bool value) => OnPropertyChanged(nameof(InputsEnabled));

    /// <summary>
    /// Sends the feedback through the service, records the outcome as a telemetry event, and
    /// sets the status line to a thank-you or a retry message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        // This is set before the await, so CanSend turns false and a second click cannot start
        // another send while this one is in flight.
        IsSending = true;
        StatusText = "Sending…";
        // The tag is read once, so telemetry records the same kind that was sent even if the
        // selection changes during the await.
        var kind = SelectedKind.Tag;
        // Blank or whitespace-only contact text is sent as null rather than as spaces.
        var contact = string.IsNullOrWhiteSpace(Contact) ? null : Contact;
        // ConfigureAwait(true) resumes on the captured UI context, so the property sets below
        // raise PropertyChanged and CanExecuteChanged on the thread WPF bindings expect.
        var sent = await _feedback.SendAsync(Message, kind, contact).ConfigureAwait(true);
        _telemetry.Track(SentEvent, new { kind, sent });
        if (sent)
        {
            IsSent = true;
            StatusText = ThankYouStatus;
        }
        else
        {
            StatusText = RetryStatus;
        }

        // After a failure this makes Send available again for a retry; after a success IsSent
        // keeps it disabled.
        IsSending = false;
    }

    /// <summary>
    /// The send gate: not while a send is in flight, not after one has succeeded, and not on an
    /// empty message.
    /// </summary>
    private bool CanSend() => !IsSending && !IsSent && !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// Pre-fills the form with a message (capped at <see cref="MaxMessageLength"/>) and a kind tag.
    /// The kind selects only when it names an offered kind; an unknown tag leaves the current kind
    /// selected. The form never sends on its own.
    /// </summary>
    /// <param name="message">The message to seed the box with; ignored when empty.</param>
    /// <param name="kind">A <see cref="Kinds"/> tag to select.</param>
    public void Prefill(string message, string kind)
    {
        if (!string.IsNullOrEmpty(message))
        {
            // The length is capped by slicing, so a 6000-character message keeps its first 5000
            // characters.
            Message = message.Length <= MaxMessageLength ? message : message[..MaxMessageLength];
        }

        // Tags are compared with ordinal, case-sensitive equality, so "Bug" does not match "bug".
        var match = Kinds.FirstOrDefault(k => k.Tag == kind);
        if (match is not null)
        {
            SelectedKind = match;
        }
    }
}
