/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class CredentialsView : UserControl
{
    /// <summary>
    /// InitializeComponent must run before any markup-declared child controls exist.
    /// </summary>
    public CredentialsView()
        => InitializeComponent();
}
