/*
 * Declares a snapshot of running process information as a read-only list.
 */
namespace DravoLix.Core.GameLayer;

public interface IProcessSnapshot
{
    IReadOnlyList<RunningProcessInfo> Snapshot();
}
