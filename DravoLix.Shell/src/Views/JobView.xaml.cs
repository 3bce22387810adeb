using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>The job runner: the steps as they run, the question a step asks, and the outcome.</summary>
public partial class JobView : UserControl
{
    public JobView()
    {
        InitializeComponent();
    }
}
