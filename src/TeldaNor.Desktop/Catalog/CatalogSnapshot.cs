namespace TeldaNor.Desktop.Catalog;

/// <summary>
/// The catalog session's state at one moment. A record, so navigation frames can compare two
/// snapshots by value and going back can put the session back exactly as it was.
/// </summary>
public sealed record CatalogSnapshot(
    CatalogScope Scope,
    Guid? TeamId,
    string? TeamName,
    Guid? LibraryId,
    string? LibraryName,
    Guid? NotebookId,
    string? NotebookName);
