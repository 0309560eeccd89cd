/*
 * Avalonia user control whose visual layout is defined in its paired markup file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TeldaNor.Desktop.Views;

public partial class RunOptionsView : UserControl
{
    public RunOptionsView()
    {
        // Loads the paired markup, which builds this control's content.
        InitializeComponent();
    }
}
