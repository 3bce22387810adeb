using CommunityToolkit.Mvvm.ComponentModel;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// One left-pane entry. Either a plain category header label, a divider,
/// or a navigable item hosting another ViewModel.
/// </summary>
public sealed partial class NavigationItem : ObservableObject
{
    public NavigationItem(string id, string label, string glyph, object viewModel)
    {
        Id = id;
        Label = label;
        Glyph = glyph;
        ViewModel = viewModel;
    }

    /// <summary>
    /// A plain, non-navigable entry: a category label or a divider.
    /// </summary>
    private NavigationItem(string label, bool isDivider)
    {
        // The prefixes keep header and divider Ids apart from each other; two headers with the
        // same label share one Id.
        Id = isDivider ? "__divider_" + label : "__header_" + label;
        Label = label;
        Glyph = string.Empty;
        ViewModel = null;
        // Dividers are headers too; check IsDivider to tell them apart.
        IsHeader = true;
        IsDivider = isDivider;
    }

    public static NavigationItem Header(string label) => new(label, isDivider: false);

    /// <summary>
    /// The id becomes the divider's Label, so several dividers need distinct ids; "main" gives
    /// "__divider_main".
    /// </summary>
    public static NavigationItem Divider(string id = "main") => new(id, isDivider: true);

    public bool IsHeader { get; }

    /// <summary>
    /// Marks a separator entry rather than a category label.
    /// </summary>
    public bool IsDivider { get; }

    public string Id { get; }

    public string Label { get; }

    public string Glyph { get; }

    public object? ViewModel { get; }

    /// <summary>Count shown as a badge on this entry.</summary>
    [ObservableProperty]
    private int _badgeCount;
}
