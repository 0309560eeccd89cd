/*
 * Names six catalog scopes, from the team level down to a single notebook, plus all.
 */
#nullable enable

namespace TeldaNor.Desktop.Catalog;

public enum CatalogScope
{
    Teams,
    Team,
    TeamNotebooks,
    Library,
    Notebook,
    All,
}
