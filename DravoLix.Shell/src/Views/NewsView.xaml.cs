using System.Windows.Controls;

namespace DravoLix.Shell.Views;

/// <summary>News: what needs attention, news for your games and the monthly upkeep report.</summary>
public partial class NewsView : UserControl
{
    public NewsView()
    {
        InitializeComponent();
    }
}
