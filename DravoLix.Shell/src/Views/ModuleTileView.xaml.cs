using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>A module's page: its own view once it is available and unlocked, otherwise its status.</summary>
public partial class ModuleTileView : UserControl
{
    public ModuleTileView()
    {
        InitializeComponent();
    }
}
