using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>History: the applied transactions, each one revertable, or all at once.</summary>
public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }
}
