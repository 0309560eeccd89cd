/*
 * Code-behind for an Avalonia window; constructing it loads the window's markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TeldaNor.Desktop.Dialogs;

public partial class QuickRunWindow : Window
{
    public QuickRunWindow() => InitializeComponent();
}
