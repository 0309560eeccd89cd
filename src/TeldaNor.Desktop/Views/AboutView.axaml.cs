using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// Everything on the page comes from AboutViewModel bindings; the view has no logic of its own.
    /// </summary>
    public AboutView()
    {
        InitializeComponent();
    }
}
