/*
 * Declares a profile lock policy: an active flag, a filter for usable profiles, and a lock check
 * against the full list.
 */
using DravoLix.Core.GameLayer;

namespace DravoLix.Core.Licensing.Trial;

public interface IProfileLockPolicy
{
    bool IsActive { get; }
    IReadOnlyList<GameProfile> Usable(IReadOnlyList<GameProfile> all);
    bool IsLocked(GameProfile profile, IReadOnlyList<GameProfile> all);
}
