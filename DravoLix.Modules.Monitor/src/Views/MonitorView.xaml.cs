/*
 * Code-behind that builds the monitor view's XAML content and binds it to the supplied view model.
 */
using System.Windows.Controls;

namespace DravoLix.Modules.Monitor.Views
{
    public partial class MonitorView : UserControl
    {
        public MonitorView(MonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
