namespace DravoLix.Modules.Tune.Tweaks.Network.Support;

/// <summary>
/// Describes a network adapter enumerated from the Windows registry.
/// </summary>
public sealed record NetworkAdapterDescriptor(
    string Id,
    string Name,
    string Description,
    string TcpipInterfaceSubKeyPath,
    string ClassInstanceSubKeyPath);
