using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Everything on the page comes from LoginViewModel bindings; the view has no logic of its own.
    /// </summary>
    public LoginView()
    {
        InitializeComponent();
    }
}
