/*
 * Fixed ids and names for the default team, library and notebook. The ids are parsed from constant
 * strings, so they are identical in every run.
 */
namespace TeldaNor.Core.Catalog;

public static class DefaultCatalog
{
    public static readonly Guid TeamId = Guid.Parse("6f1c9a2e-8b44-4f3a-9d71-0c5e2b8a1d33");
    public static readonly Guid LibraryId = Guid.Parse("8d4e2c1a-6b57-4f90-a3e8-1c9b0d7f5a44");
    public static readonly Guid NotebookId = Guid.Parse("c3e7b5d1-2a90-4c6f-b814-7e1f0a9c4b22");

    public const string TeamName = "Personal";
    public const string LibraryName = "General";
    public const string NotebookName = "General";
}
