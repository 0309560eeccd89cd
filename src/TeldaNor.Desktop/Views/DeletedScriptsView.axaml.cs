using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class DeletedScriptsView : UserControl
{
    /// <summary>
    /// Everything on the page comes from DeletedScriptsViewModel bindings; each row passes its
    /// ScriptOverview to the restore and delete commands.
    /// </summary>
    public DeletedScriptsView()
    {
        InitializeComponent();
    }
}
