namespace DravoLix.Core.Platform.Impl;

/// <summary>Appends time-stamped lines to the log file of the paths it is given.</summary>
public sealed class FileLog : ILog
{
    private readonly object _gate = new();
    private readonly string _path;

    public FileLog(IAppPaths paths) => _path = paths.LogFilePath;

    public void Line(string message)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, DateTimeOffset.UtcNow.ToString("O") + " " + message + Environment.NewLine);
            }
        }
        catch
        {
            // A log that cannot be written must never break the caller.
        }
    }
}
