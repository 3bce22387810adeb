using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>Home: the last checkup, the next step, recent games and the trial card.</summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
