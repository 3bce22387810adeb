using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Licensing.Purchase;

namespace DravoLix.Shell.ViewModels;

/// <summary>
/// View-model for one row in the purchase plan list. Shows the plan's
/// one-liner with a button to choose the plan the purchase happens on.
/// </summary>
public sealed class PlanRowViewModel
{
    private readonly RelayCommand _choose;

    public PlanRowViewModel(PlanInfo plan, Action<PlanInfo> choose, Func<bool>? canChoose = null)
    {
        Plan = plan;
        // The command captures this row's plan, so every invocation passes the same PlanInfo. With
        // no canChoose given, the button is always enabled.
        _choose = new RelayCommand(() => choose(plan), canChoose ?? (() => true));
    }

    /// <summary>
    /// RelayCommand only re-queries canChoose when told, so owners must call this after selection
    /// becomes allowed or disallowed.
    /// </summary>
    public void RaiseCanChooseChanged() => _choose.NotifyCanExecuteChanged();

    public PlanInfo Plan { get; }

    /// <summary>The plan's row text.</summary>
    public string Text => Plan.RowText;

    /// <summary>Trailing note after the row text.</summary>
    public string Suffix =>
        Plan.Renews
            ? "Renews automatically until you cancel."
            : "Pays once, covers 3 PCs.";

    /// <summary>Button label.</summary>
    public string ButtonText => "Choose";

    public ICommand ChooseCommand => _choose;
}
