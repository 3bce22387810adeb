namespace DravoLix.Core.GameLayer;

/// <summary>
/// The one set of exes the detection service watches, shared by the stretch and timer auto-mode
/// controllers and the session tracker. Each part contributes its exes under its own source key
/// (the union is watched), and the watcher runs while at least one part asks for it.
/// </summary>
public sealed class GameWatchList
{
    private readonly object _gate = new();
    private readonly Dictionary<string, IReadOnlyList<string>> _contributions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _runningRequests = new(StringComparer.Ordinal);

    public GameWatchList(IGameDetectionService detection)
    {
        Detection = detection ?? throw new ArgumentNullException(nameof(detection));
    }

    /// <summary>The shared detection service; subscribe to its events here.</summary>
    public IGameDetectionService Detection { get; }

    /// <summary>Replaces this source's exes; the watched set becomes the union of all sources.</summary>
    public void Contribute(string sourceKey, IEnumerable<string> exeNames)
    {
        ArgumentNullException.ThrowIfNull(sourceKey);
        var names = (exeNames ?? []).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        lock (_gate)
        {
            _contributions[sourceKey] = names;
            Push();
        }
    }

    /// <summary>Drops this source's exes from the watched set.</summary>
    public void Withdraw(string sourceKey)
    {
        lock (_gate)
        {
            if (_contributions.Remove(sourceKey)) Push();
        }
    }

    /// <summary>Asks for the watcher to run; the first request starts it.</summary>
    public void RequestRunning(string sourceKey)
    {
        lock (_gate)
        {
            if (_runningRequests.Add(sourceKey) && _runningRequests.Count == 1) Detection.Start();
        }
    }

    /// <summary>Withdraws this source's request; the watcher stops once no source asks for it.</summary>
    public void ReleaseRunning(string sourceKey)
    {
        lock (_gate)
        {
            if (_runningRequests.Remove(sourceKey) && _runningRequests.Count == 0) Detection.Stop();
        }
    }

    private void Push() =>
        Detection.SetWatchedExes(_contributions.Values.SelectMany(v => v).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
}
