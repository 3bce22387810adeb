using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>PC Health: the score, how this PC compares, and the ranked recommendations.</summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}
