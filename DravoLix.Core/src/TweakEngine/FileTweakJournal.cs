using System.Text;
using System.Text.Json;
using DravoLix.Core.Platform;

namespace DravoLix.Core.TweakEngine;

/// <summary>
/// Durable, append-only, JSON-Lines <see cref="ITweakJournal"/>.
/// One <see cref="TweakJournalEntry"/> is serialized as a single JSON object per line and
/// appended. The file lives at <c>[restore point directory]\journal.jsonl</c>.
/// </summary>
public sealed class FileTweakJournal : ITweakJournal
{
    /// <summary>
    /// The JSON must stay unindented, because an indented object would span several lines and break
    /// the one-entry-per-line parse in ReadAllAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly IAppPaths _appPaths;
    /// <summary>
    /// One gate serializes appends and reads on this instance, so lines written through it never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileTweakJournal(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    public async Task AppendAsync(TweakJournalEntry entry, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Journaling must NEVER throw out of a tweak operation - a coarse whole-method catch
        // deliberately swallows a logging/filesystem failure rather than turning an otherwise
        // successful tweak into a reported error.
        try
        {
            // The wait sits inside the outer try, so a cancelled wait is rethrown while any other
            // failure is swallowed.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string path = JournalPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // Each entry ends with a newline, so a crash mid-append damages at most the last
                // line.
                string line = JsonSerializer.Serialize(entry, JsonOptions) + Environment.NewLine;
                await File.AppendAllTextAsync(path, line, Encoding.UTF8, ct).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Journaling must never throw out of a tweak operation - the caller's own apply
            // result already carries the truth.
        }
    }

    public async Task<IReadOnlyList<TweakJournalEntry>> ReadAllAsync(CancellationToken ct = default)
    {
        string path = JournalPath();
        // The missing-file check runs before the gate. Nothing in this class ever deletes the
        // journal.
        if (!File.Exists(path))
        {
            return Array.Empty<TweakJournalEntry>();
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        List<string> lines;
        try
        {
            // Lines are copied under the lock and parsed after it is released, which keeps appends
            // blocked only for the read itself.
            lines = new List<string>(await File.ReadAllLinesAsync(path, Encoding.UTF8, ct).ConfigureAwait(false));
        }
        finally
        {
            _gate.Release();
        }

        var results = new List<TweakJournalEntry>(lines.Count);
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            try
            {
                TweakJournalEntry? entry = JsonSerializer.Deserialize<TweakJournalEntry>(line, JsonOptions);
                if (entry is not null)
                {
                    results.Add(entry);
                }
            }
            catch (JsonException)
            {
                // A corrupt/partial trailing line (e.g. from a crash mid-append) is skipped
                // rather than failing the whole read - every parseable entry is still returned.
            }
        }

        return results;
    }

    private string JournalPath() => Path.Combine(_appPaths.RestorePointDirectory, "journal.jsonl");
}
