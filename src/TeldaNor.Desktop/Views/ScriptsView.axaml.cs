/*
 * Double-tapping a grid row opens the selected script through the view model, and pointer presses
 * on the filter are stopped from bubbling further.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TeldaNor.Core.Scripts;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class ScriptsView : UserControl
{
    public ScriptsView()
    {
        InitializeComponent();
    }

    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Nothing happens unless the data context is a ScriptsViewModel and the grid's current
        // selection is a ScriptOverview.
        if (DataContext is ScriptsViewModel vm &&
            ScriptsGrid.SelectedItem is ScriptOverview script)
        {
            vm.OpenScript(script);
        }
    }

    /// <summary>
    /// Marking the press handled keeps parent controls from reacting to it.
    /// </summary>
    private void OnFilterPointerPressed(object? sender, PointerPressedEventArgs e) =>
        e.Handled = true;
}
