/*
 * Loads the view's markup and, on lost focus, asks the view model to infer a type from the name.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class AddScriptView : UserControl
{
    public AddScriptView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing unless DataContext is an AddScriptViewModel.
    /// </summary>
    private void Name_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        (DataContext as AddScriptViewModel)?.InferTypeFromName();
    }
}
