/*
 * Code-behind for the search results view that only loads its markup.
 */
using Avalonia.Controls;

namespace TeldaNor.Desktop.Views;

public partial class SearchResultsView : UserControl
{
    public SearchResultsView()
    {
        InitializeComponent();
    }
}
