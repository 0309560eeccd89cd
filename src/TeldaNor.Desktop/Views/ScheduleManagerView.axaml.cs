using TeldaNor.Desktop.ViewModels;
using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class ScheduleManagerView : UserControl
{
    public ScheduleManagerView()
    {
        // Loads the layout from the paired XAML markup so the view has its controls.
        InitializeComponent();
    }
}
