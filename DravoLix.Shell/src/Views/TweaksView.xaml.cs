using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>Tweaks: every tweak of the catalog with its state, apply and revert.</summary>
public partial class TweaksView : UserControl
{
    public TweaksView()
    {
        InitializeComponent();
    }
}
