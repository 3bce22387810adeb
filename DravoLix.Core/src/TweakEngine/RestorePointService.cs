using System.Management;

namespace DravoLix.Core.TweakEngine;

/// <summary>The outcome of a restore-point request, with a line for the journal.</summary>
public sealed record RestorePointResult(bool Success, string Detail);

/// <summary>Creates a Windows System Restore point before a risky batch.</summary>
public interface IRestorePointService
{
    Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default);
}

/// <summary>
/// <see cref="IRestorePointService"/> over WMI's <c>SystemRestore.CreateRestorePoint</c>
/// (root\default). Windows may refuse (System Restore off, not elevated, one point per day
/// throttled): that comes back as a failed result, never an exception.
/// </summary>
public sealed class RestorePointService : IRestorePointService
{
    /// <summary>MODIFY_SETTINGS.</summary>
    private const uint RestorePointTypeModifySettings = 12;

    /// <summary>BEGIN_SYSTEM_CHANGE.</summary>
    private const uint EventTypeBeginSystemChange = 100;

    public Task<RestorePointResult> CreateAsync(string description, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(description);
        // The WMI call blocks for as long as Windows takes to snapshot, so it runs off the caller's
        // thread.
        return Task.Run(() => Create(description), ct);
    }

    private static RestorePointResult Create(string description)
    {
        try
        {
            using var systemRestore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
            using ManagementBaseObject parameters = systemRestore.GetMethodParameters("CreateRestorePoint");
            parameters["Description"] = description;
            parameters["RestorePointType"] = RestorePointTypeModifySettings;
            parameters["EventType"] = EventTypeBeginSystemChange;

            using ManagementBaseObject result = systemRestore.InvokeMethod("CreateRestorePoint", parameters, null);
            uint code = Convert.ToUInt32(result["ReturnValue"]);
            return code == 0
                ? new RestorePointResult(true, "Restore point created: " + description)
                : new RestorePointResult(false, $"Windows did not create a restore point (code {code}); System Restore may be turned off.");
        }
        catch (Exception ex)
        {
            return new RestorePointResult(false, "Could not create a restore point: " + ex.Message);
        }
    }
}
