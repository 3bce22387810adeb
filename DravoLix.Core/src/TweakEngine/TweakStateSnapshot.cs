namespace DravoLix.Core.TweakEngine;

/// <summary>
/// A tweak's prior state, captured before its first apply. <see cref="PayloadJson"/> is the
/// tweak's own snapshot shape (e.g. <see cref="RegistryTweakSnapshot"/>).
/// </summary>
public sealed record TweakStateSnapshot
{
    public TweakStateSnapshot(string tweakId, DateTimeOffset capturedAt, string payloadJson)
    {
        TweakId = tweakId ?? throw new ArgumentNullException(nameof(tweakId));
        CapturedAt = capturedAt;
        PayloadJson = payloadJson ?? throw new ArgumentNullException(nameof(payloadJson));
    }

    public string TweakId { get; }
    public DateTimeOffset CapturedAt { get; }
    public string PayloadJson { get; }
}

/// <summary>Durable store of one <see cref="TweakStateSnapshot"/> per tweak id.</summary>
public interface ITweakStateStore
{
    Task SaveAsync(TweakStateSnapshot snapshot, CancellationToken ct = default);

    Task<TweakStateSnapshot?> LoadAsync(string tweakId, CancellationToken ct = default);

    Task ClearAsync(string tweakId, CancellationToken ct = default);
}
