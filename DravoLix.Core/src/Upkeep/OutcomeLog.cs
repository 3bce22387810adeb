using System.Diagnostics;

namespace DravoLix.Core.Upkeep;

/// <summary>
/// Log line for the pure upkeep helpers that hold no <see cref="Platform.ILog"/> of their own
/// (the feed parser): written to the trace listeners, and never throws into the caller.
/// </summary>
public static class OutcomeLog
{
    public static void Line(string message)
    {
        try { Trace.WriteLine(message); }
        catch { /* logging must never fail the parse */ }
    }
}
