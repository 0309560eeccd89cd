/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace TeldaNor.Desktop.Views;

public partial class CloudView : UserControl
{
    public CloudView()
    {
        InitializeComponent();
    }
}
