using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class DockerImagesView : UserControl
{
    /// <summary>
    /// Everything on the page comes from DockerImagesViewModel bindings; the per-image buttons pass
    /// their DockerImageItem to the page's commands.
    /// </summary>
    public DockerImagesView()
    {
        InitializeComponent();
    }
}
