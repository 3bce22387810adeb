namespace DravoLix.Core.Sessions;

/// <summary>
/// The finished play sessions, oldest first. Append never throws to the caller.
/// </summary>
public interface IGameSessionHistoryStore
{
    IReadOnlyList<GameSessionRecord> Load();
    void Append(GameSessionRecord record);
}
