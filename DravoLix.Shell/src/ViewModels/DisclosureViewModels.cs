namespace DravoLix.Shell.ViewModels;

/// <summary>
/// A single rendered line of the diagnostics readout: a stable key mapped to its value.
/// </summary>
public sealed record DisclosureRowViewModel(string Key, string Value);

/// <summary>
/// One option row of the diagnostics readout: a label paired with its optional captured value.
/// </summary>
public sealed record ProfileOption<T>(string Label, T? Value) where T : struct;
