using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>Games: one card per game with its profile, and Auto Mode.</summary>
public partial class ProfilesView : UserControl
{
    public ProfilesView()
    {
        InitializeComponent();
    }
}
