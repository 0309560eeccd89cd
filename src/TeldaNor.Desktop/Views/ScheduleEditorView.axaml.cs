/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TeldaNor.Desktop.ViewModels;

namespace TeldaNor.Desktop.Views;

public partial class ScheduleEditorView : UserControl
{
    public ScheduleEditorView()
    {
        // Builds the controls declared in the paired XAML; named elements exist only afterward.
        InitializeComponent();
    }
}
