using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DravoLix.Core.Licensing;
using DravoLix.Core.Modules;
using DravoLix.Core.Platform;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// The Tools tab: a wrap of mini-app tiles, one per <see cref="ISuiteModule"/>. All modules are
/// initialized once, on the first request.
/// </summary>
public sealed partial class ToolsViewModel : ObservableObject
{
    private readonly ILicenseService _license;
    private Task? _initialization;

    [ObservableProperty]
    private bool _isInitializing;

    public ObservableCollection<ModuleTileViewModel> Modules { get; } = new();

    /// <summary>Tiles in registration order.</summary>
    public ToolsViewModel(IEnumerable<ISuiteModule> modules, ILicenseService license, ITelemetryService telemetry)
    {
        _license = license;
        foreach (var module in modules)
            Modules.Add(new ModuleTileViewModel(module, license, telemetry, EnsureInitializedAsync));
    }

    /// <summary>
    /// Every caller gets the same task; once it has run, initialization never starts again, even if
    /// it failed.
    /// </summary>
    public Task EnsureInitializedAsync() => _initialization ??= InitializeAllAsync();

    private async Task InitializeAllAsync()
    {
        IsInitializing = true;
        try
        {
            foreach (var tile in Modules)
                await tile.InitializeAsync(CancellationToken.None).ConfigureAwait(true);
        }
        finally { IsInitializing = false; }
    }
}
