namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Values are pinned explicitly, so reordering members never changes their numbers.
/// </summary>
public enum TweakRisk
{
    Safe = 0,
    Moderate = 1,
    Advanced = 2
}

public enum TweakState
{
    /// <summary>
    /// Zero is the default for an unset field, so an unassigned state reads as Unknown rather than
    /// NotApplied.
    /// </summary>
    Unknown = 0,
    NotApplied = 1,
    Applied = 2,
    PartiallyApplied = 3
}

public enum TweakRegistryHive
{
    LocalMachine = 0,
    CurrentUser = 1
}

public enum TweakRegistryValueKind
{
    None = 0,
    String = 1,
    ExpandString = 2,
    DWord = 3,
    QWord = 4,
    MultiString = 5,
    Binary = 6
}

public enum TweakServiceStartMode
{
    /// <summary>
    /// Zero maps to Unknown, so a default value never claims a real start mode.
    /// </summary>
    Unknown = 0,
    Boot = 1,
    System = 2,
    Automatic = 3,
    Manual = 4,
    Disabled = 5
}

public enum TweakJournalAction
{
    Apply = 0,
    Revert = 1,
    RestorePoint = 2,
    TransactionCommitted = 3,
    TransactionFailed = 4,
    TransactionRecoveredAfterCrash = 5
}

public enum TweakStepStatus
{
    Pending = 0,
    Applied = 1,
    ApplyFailed = 2,
    Reverted = 3,
    RevertFailed = 4,
    SkippedAfterEarlierFailure = 5
}

/// <summary>The tweaks the running modules registered, looked up by id.</summary>
public interface ITweakCatalog
{
    /// <summary>Every registered tweak, in registration order.</summary>
    IReadOnlyList<ITweak> All { get; }

    /// <summary>The tweak with this id, or null when no loaded module registered it.</summary>
    ITweak? Find(string tweakId);

    /// <summary>Adds a tweak; a second tweak with an id already registered is refused.</summary>
    void Register(ITweak tweak);
}

/// <summary>
/// The in-memory catalog the modules' <c>RegisterAll</c> calls fill at startup. Ids compare
/// ordinally, as the engine's transaction records store them.
/// </summary>
public sealed class TweakCatalog : ITweakCatalog
{
    private readonly object _gate = new();
    private readonly List<ITweak> _ordered = new();
    private readonly Dictionary<string, ITweak> _byId = new(StringComparer.Ordinal);

    public IReadOnlyList<ITweak> All
    {
        get
        {
            lock (_gate)
            {
                return _ordered.ToList();
            }
        }
    }

    public ITweak? Find(string tweakId)
    {
        ArgumentNullException.ThrowIfNull(tweakId);
        lock (_gate)
        {
            return _byId.GetValueOrDefault(tweakId);
        }
    }

    public void Register(ITweak tweak)
    {
        ArgumentNullException.ThrowIfNull(tweak);
        lock (_gate)
        {
            if (!_byId.TryAdd(tweak.Id, tweak))
            {
                throw new InvalidOperationException($"A tweak with id '{tweak.Id}' is already registered.");
            }
            _ordered.Add(tweak);
        }
    }
}
