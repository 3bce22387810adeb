using System.Windows.Controls;

namespace DravoLix.Modules.Timer.Views;

public partial class TimerView : UserControl
{
    /// <summary>
    /// The module assigns DataContext after construction, not here.
    /// </summary>
    public TimerView()
    {
        InitializeComponent();
    }
}
