namespace TeldaNor.Desktop.ViewModels;

/// <summary>
/// The search page: a heading naming the query over the team-wide script list that the query
/// filters.
/// </summary>
public sealed class SearchResultsViewModel : ViewModelBase
{
    public SearchResultsViewModel(string query, ScriptsViewModel scripts)
    {
        Subtitle = $"Results for \"{query}\"";
        Scripts = scripts;
        // The page's own heading names the query, so the list's title would only repeat it.
        Scripts.ShowHeader = false;
    }

    public string Title => "Search";

    public string Subtitle { get; }

    public ScriptsViewModel Scripts { get; }
}
