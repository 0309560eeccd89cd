/*
 * Declares the catalog over a team, library and notebook hierarchy. It covers default setup, tree
 * and notebook-picker listings, and create, rename and delete at each level, plus a separate
 * contract for signalling that the catalog changed.
 */
namespace TeldaNor.Core.Catalog;

public interface ICatalogChangeNotifier
{
    void NotifyChanged();
}

public interface ICatalogService
{
    Task EnsureDefaultsAsync();

    Task<Notebook> GetDefaultNotebookAsync();

    Task<IReadOnlyList<TeamTree>> ListTreeAsync();

    Task<IReadOnlyList<NotebookPickerItem>> ListNotebookPickersAsync();

    /// <summary>
    /// The id is optional and isCloud defaults to false; each child create below takes its parent's
    /// id.
    /// </summary>
    Task<TeamTree> CreateTeamAsync(string name, Guid? id = null, bool isCloud = false);
    Task<LibraryTree> CreateLibraryAsync(Guid teamId, string name);
    Task<NotebookTree> CreateNotebookAsync(Guid libraryId, string name);

    Task<TeamTree> RenameTeamAsync(Guid teamId, string name);
    Task<LibraryTree> RenameLibraryAsync(Guid libraryId, string name);
    Task<NotebookTree> RenameNotebookAsync(Guid notebookId, string name);

    Task DeleteTeamAsync(Guid teamId);
    Task DeleteLibraryAsync(Guid libraryId);
    Task DeleteNotebookAsync(Guid notebookId);
}
