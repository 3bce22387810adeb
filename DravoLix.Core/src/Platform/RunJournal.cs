using System.Text.Json;

namespace DravoLix.Core.Platform;

/// <summary>
/// Records when a run starts and how it ended, and reads back how the previous run
/// went.
///
/// Everything here must be safe to call from a background thread during a crash, so
/// no method throws into the caller.
/// </summary>
public sealed class RunJournal
{
    private readonly string _path;
    private RunRecord? _current;
    private readonly object _gate = new();

    public RunJournal(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    public static string PathIn(string dataDirectory, string fileName = "lastrun.json")
        => Path.Combine(dataDirectory, "diagnostics", fileName);

    /// <summary>
    /// Record the start of a run and return what the previous one looked like (null
    /// if the journal has never been written). A previous run that never recorded an
    /// end is reported with the end reason "unrecorded".
    /// </summary>
    public RunRecord? Begin(string version, bool background, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            // The previous record must be read before the new start is written, because Write
            // replaces the only copy on disk.
            var previous = Read();
            // A record with no end reason means the process stopped without reaching MarkEnded or
            // MarkCrash, for example when it was killed.
            if (previous is not null && previous.EndReason is null)
            {
                previous = previous with { EndReason = "unrecorded" };
            }

            _current = new RunRecord(version, nowUtc, background, null, null, null, null, null);
            Write(_current);
            return previous;
        }
    }

    public void MarkEnded(string reason, DateTimeOffset nowUtc, string? detail = null)
    {
        lock (_gate)
        {
            // The first end wins: once a crash or a clean end is recorded, later calls leave it
            // untouched, so a shutdown path running after the fatal handler cannot turn a crash
            // into a clean end.
            if (_current is null || _current.EndReason is not null)
            {
                return;
            }

            _current = _current with { EndReason = reason, EndedUtc = nowUtc, Detail = detail };
            Write(_current);
        }
    }

    /// <summary>
    /// The last written run record, for a diagnostics reader that did not start the
    /// journal.
    /// </summary>
    public static RunRecord? Peek(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(path), JsonOptions) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mark the current run as dead on an unhandled exception. Called from the fatal
    /// handlers, which run on whatever thread died, so failure is swallowed.
    /// </summary>
    public void MarkCrash(object? exceptionObject, DateTimeOffset nowUtc, string reason = "crash", string? detail = null)
    {
        try
        {
            // A non-Exception object still marks the run as crashed, with type "unknown" and no
            // crash site.
            var exception = exceptionObject as Exception;
            lock (_gate)
            {
                // Same first-end-wins rule as MarkEnded, so a second fatal handler firing for the
                // same failure keeps the first crash site.
                if (_current is null || _current.EndReason is not null)
                {
                    return;
                }

                _current = _current with
                {
                    EndReason = reason,
                    EndedUtc = nowUtc,
                    CrashType = exception?.GetType().FullName ?? "unknown",
                    CrashSite = exception is null ? null : FirstOwnFrame(exception),
                    Detail = detail
                };
                Write(_current);
            }
        }
        catch
        {
            // The handler is going to let the process die anyway; a half-written
            // journal is the acceptable outcome.
        }
    }

    /// <summary>
    /// Telemetry around a run record — end reason, uptime, and whatever the crash told
    /// us (type, the first our-own frame of its stack, and the detail).
    /// </summary>
    public static object ToTelemetry(RunRecord previous)
    {
        ArgumentNullException.ThrowIfNull(previous);
        // Clamped at zero so a clock moved backwards cannot report negative uptime; 90.4 minutes
        // becomes 90, and a run with no end time reports null.
        var minutes = previous.EndedUtc is { } ended
            ? (int?)Math.Round(Math.Max(0, (ended - previous.StartedUtc).TotalMinutes))
            : null;

        return new
        {
            lastRunEnd = previous.EndReason ?? "unrecorded",
            lastRunVersion = previous.Version,
            lastRunBackground = previous.Background,
            lastRunMinutes = minutes,
            lastCrashType = previous.CrashType,
            lastCrashSite = previous.CrashSite,
            lastCrashMessage = previous.Detail
        };
    }

    /// <summary>
    /// The first frame, walking from the outer exception inwards, that belongs to
    /// DravoLix. Framework frames are skipped: what tells two crashes apart is the
    /// first line of our own code.
    /// </summary>
    public static string? FirstOwnFrame(Exception exception)
    {
        // Outer exceptions are searched before inner ones, so a wrapper thrown from our code is
        // reported ahead of the frame that caused it.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            System.Diagnostics.StackFrame[] frames;
            try
            {
                frames = new System.Diagnostics.StackTrace(current, false).GetFrames();
            }
            catch
            {
                // A frame list that cannot be built only skips this level; the inner exceptions
                // are still searched.
                continue;
            }

            foreach (var frame in frames)
            {
                var method = frame.GetMethod();
                var type = method?.DeclaringType;
                // Ordinal comparison keeps the match independent of the current culture during a
                // crash.
                if (type?.Namespace is { } ns && ns.StartsWith("DravoLix", StringComparison.Ordinal))
                {
                    return DescribeFrame(type, method!.Name);
                }
            }
        }

        return null;
    }

    private static string DescribeFrame(Type type, string methodName)
    {
        // A compiler-generated state machine is named for its host method, which is
        // what a person reads on the other end of the wire.
        if (type.Name.StartsWith('<'))
        {
            var declaring = type.DeclaringType;
            if (declaring is not null)
            {
                var host = type.Name.IndexOf('>');
                // For a nested type named "<Load>d__3", the host method is the text between the
                // brackets, "Load"; a name with nothing between them leaves inner empty.
                var inner = host >= 1 ? type.Name.Substring(1, host - 1) : methodName;

                // A closure class carries no host name of its own; take it from the
                // lambda method's name instead.
                if (inner.Length == 0 && methodName.StartsWith('<'))
                {
                    var close = methodName.IndexOf('>');
                    // A lambda method named "<Run>b__0" gives "Run"; "<>..." is left whole, since
                    // there is no name to take.
                    inner = close > 1 ? methodName.Substring(1, close - 1) : methodName;
                }

                return declaring.FullName + "." + inner;
            }
        }

        // Methods of ordinary types can also be lambdas or local functions with bracketed names,
        // trimmed the same way.
        if (methodName.StartsWith('<'))
        {
            var close = methodName.IndexOf('>');
            methodName = close > 1 ? methodName.Substring(1, close - 1) : methodName;
        }

        return type.FullName + "." + methodName;
    }

    private RunRecord? Read()
    {
        try
        {
            return File.Exists(_path) ? JsonSerializer.Deserialize<RunRecord>(File.ReadAllText(_path), JsonOptions) : null;
        }
        catch
        {
            // An unreadable journal must not stop the application launching.
            return null;
        }
    }

    private void Write(RunRecord record)
    {
        try
        {
            // GetDirectoryName is empty for a bare file name, and CreateDirectory would throw on
            // that.
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(record, JsonOptions));
            // Writing to a side file and then moving it over the journal means a crash mid-write
            // leaves the old record whole rather than a truncated file that Read would discard as
            // null.
            File.Move(temp, _path, overwrite: true);
        }
        catch
        {
            // Logging what went wrong with logging is not possible; carry on.
        }
    }

    /// <summary>
    /// Reads and writes share these options, so a record written by one run deserializes in the
    /// next.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
