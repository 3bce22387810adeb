using System;
using System.IO;
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.Updates;

/// <summary>
/// The relaunch request on disk. Write is atomic (temp + rename); the read is a rename-away so
/// two racing launches cannot both take it.
/// </summary>
public sealed class FileUpdateRelaunchStore : IUpdateRelaunchStore
{
    private readonly string _path;
    private readonly ILog _log;

    public FileUpdateRelaunchStore(string directory, ILog log)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _path = Path.Combine(directory, "relaunch.json");
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public void Write(UpdateRelaunchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Each write gets its own temp name, and the rename replaces the whole file, so a
            // reader never sees half-written JSON.
            var tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(tmp, JsonSerializer.Serialize(request));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed write is only logged. The install still goes ahead, just without a relaunch
            // afterwards.
            TryLog("[update] could not write the relaunch request: " + ex.Message);
        }
    }

    public UpdateRelaunchRequest? TryTake()
    {
        var taken = _path + ".taken-" + Guid.NewGuid().ToString("N");
        try
        {
            // Only one of two racing callers can win this move. The loser fails here and gets
            // null.
            File.Move(_path, taken);
        }
        catch
        {
            // Any failure to move counts as no request, not only a missing file.
            return null; // no request (the normal case)
        }

        try
        {
            return JsonSerializer.Deserialize<UpdateRelaunchRequest>(File.ReadAllText(taken));
        }
        catch (Exception ex)
        {
            TryLog("[update] unreadable relaunch request dropped: " + ex.Message);
            return null;
        }
        finally
        {
            // The taken file is deleted even when it did not parse, so a bad request is never read
            // twice.
            try { File.Delete(taken); } catch { /* the request is already consumed */ }
        }
    }

    private void TryLog(string message)
    {
        try
        {
            _log.Line(message);
        }
        catch
        {
            // Logging must never take the launch down.
        }
    }
}
