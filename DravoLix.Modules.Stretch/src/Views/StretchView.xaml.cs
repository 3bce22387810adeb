/*
 * Code-behind that only loads the stretch view's XAML layout.
 */
using System.Windows.Controls;

namespace DravoLix.Modules.Stretch.Views;

public partial class StretchView : UserControl
{
    public StretchView()
    {
        InitializeComponent();
    }
}
