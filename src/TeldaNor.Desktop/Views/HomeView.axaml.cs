/*
 * Handles double taps on recent-script entries by passing the tapped entry to the home view model
 * to open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    private void OnScriptDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Returns quietly unless the view, sender and sender's data all have the expected types.
        if (DataContext is not HomeViewModel vm) return;
        if (sender is not Control c) return;
        if (c.DataContext is not RecentScriptItem item) return;
        vm.OpenScript(item);
    }
}
