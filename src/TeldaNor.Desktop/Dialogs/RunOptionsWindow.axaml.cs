/*
 * Code-behind that only loads the run options window's markup.
 */
using Avalonia.Controls;

namespace TeldaNor.Desktop.Dialogs;

public partial class RunOptionsWindow : Window
{
    public RunOptionsWindow()
    {
        InitializeComponent();
    }
}
