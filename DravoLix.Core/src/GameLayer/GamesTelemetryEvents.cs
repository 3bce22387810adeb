/*
 * Telemetry event names for saving a game profile, ignoring a game and clicking checkup from a
 * game.
 */
namespace DravoLix.Core.GameLayer;

public static class GamesTelemetryEvents
{
    public const string ProfileSaved = "suite_game_profile_saved";
    public const string GameIgnored = "suite_game_ignored";
    public const string CheckupFromGame = "suite_game_checkup_clicked";
}
