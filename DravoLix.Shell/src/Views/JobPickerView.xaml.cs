using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>Fix something: the job cards, and the game question a card may ask.</summary>
public partial class JobPickerView : UserControl
{
    public JobPickerView()
    {
        InitializeComponent();
    }
}
