/*
 * Avalonia user control code-behind; the constructor loads the matching XAML layout.
 */
using Avalonia.Controls;

namespace TeldaNor.Desktop.Views
{
    public partial class EditScriptView : UserControl
    {
        public EditScriptView()
        {
            // Without this call, the control shows none of its markup-defined content.
            InitializeComponent();
        }
    }
}
