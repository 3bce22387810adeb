using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>PC Checkup: game, concern and goal; the measurement; the findings and the plan; and the Advisor chat.</summary>
public partial class CheckupView : UserControl
{
    public CheckupView()
    {
        InitializeComponent();
    }
}
