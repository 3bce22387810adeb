using System.Threading;
using System.Threading.Tasks;
using DravoLix.Core.Licensing;

namespace DravoLix.Core.Modules;

/// <summary>
/// One mini-app of the suite (Timer, Stretch, Tune, Monitor). The shell shows one tile per module,
/// initializes each once and hosts the view the module builds.
/// </summary>
public interface ISuiteModule
{
    /// <summary>Stable id, also the name of the module's data directory.</summary>
    string Id { get; }

    /// <summary>Name shown on the module's tile.</summary>
    string DisplayName { get; }

    /// <summary>The licence tier the module's main UI needs.</summary>
    LicenseTier RequiredTier { get; }

    /// <summary>True when applying the module's changes needs administrator rights.</summary>
    bool RequiresElevationForApply { get; }

    /// <summary>Whether the last <see cref="InitializeAsync"/> succeeded.</summary>
    bool IsAvailable { get; }

    /// <summary>Detects what the module needs and builds its services; failure is reported through <see cref="IsAvailable"/>.</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>Builds the module's main view (a WPF element) over its view model.</summary>
    object CreateEntryView();
}
