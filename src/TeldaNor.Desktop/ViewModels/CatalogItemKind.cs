/*
 * Three kinds, Team, Library and Notebook, numbered 0, 1 and 2 by default.
 */
namespace TeldaNor.Desktop.ViewModels;

public enum CatalogItemKind { Team, Library, Notebook }
