namespace DravoLix.Core.Platform;

/// <summary>
/// Named string and integer settings that survive a restart. A missing or unreadable value
/// reads as null or the fallback; a failed save returns false instead of throwing.
/// </summary>
public interface ISettingsStore
{
    string? GetString(string name);
    bool SetString(string name, string value);
    int GetInt(string name, int fallback = 0);
    bool SetInt(string name, int value);
    void Delete(string name);
}
