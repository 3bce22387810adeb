using System.Windows;
using DravoLix.Shell.ViewModels;

namespace DravoLix.Shell.Views;

/// <summary>The main window: the navigation rail, the update bar and the current page of <see cref="MainViewModel"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
