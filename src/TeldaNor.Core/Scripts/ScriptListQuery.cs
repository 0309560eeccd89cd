/*
 * Filters, searches and sorts in-memory lists of ScriptOverview rows. Apply keeps the rows that
 * pass Matches' per-field filters, then orders them by the chosen field. Search instead keeps a
 * row when MatchesSearch finds the query in any of several display fields. Text checks trim the
 * filter and ignore case, and a blank filter matches everything.
 */
using TeldaNor.Core.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldaNor.Core.Scripts;

public static class ScriptListQuery
{
    /// <summary>
    /// Returns true only when the script passes every non-blank filter. Null or blank filters are
    /// skipped, so passing all nulls matches every script.
    /// </summary>
    public static bool Matches(
        ScriptOverview script,
        string? nameFilter,
        ScriptType? type,
        string? tagsFilter,
        string? updatedFilter)
    {
        if (type.HasValue && script.Type != type.Value)
        {
            return false;
        }

        if (!Contains(script.Name, nameFilter))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(tagsFilter))
        {
            var query = tagsFilter.Trim();
            // At least one tag must contain the trimmed text. For example, "rep" matches tags
            // ["Reports", "daily"], while a null tag list fails.
            if (script.Tags is null ||
                !script.Tags.Any(tag => tag.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(updatedFilter))
        {
            var query = updatedFilter.Trim();
            // The text is tried against the current culture's general short format and against
            // yyyy-MM-dd. A typed ISO day therefore matches even where the culture writes dates
            // another way.
            var match =
                script.LastUpdatedAt.ToString("g").Contains(query, StringComparison.OrdinalIgnoreCase) ||
                script.LastUpdatedAt.ToString("yyyy-MM-dd").Contains(query, StringComparison.OrdinalIgnoreCase);
            if (!match)
            {
                return false;
            }
        }

        return true;
    }

    public static bool MatchesSearch(ScriptOverview script, string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return true;
        }

        // The fields are ORed, so a hit in any one of them keeps the script.
        var q = query.Trim();
        return Contains(script.Name, q) ||
               Contains(script.TagsDisplay, q) ||
               Contains(script.Type.ToString(), q) ||
               Contains(script.TeamName, q) ||
               Contains(script.LibraryName, q) ||
               Contains(script.NotebookName, q);
    }

    public static IReadOnlyList<ScriptOverview> Search(IEnumerable<ScriptOverview> scripts, string? query)
    {
        return scripts.Where(script => MatchesSearch(script, query)).ToList();
    }

    public static IReadOnlyList<ScriptOverview> Apply(
        IEnumerable<ScriptOverview> scripts,
        string? nameFilter,
        ScriptType? type,
        string? tagsFilter,
        string? updatedFilter,
        ScriptSortField sortField,
        bool descending)
    {
        // Filtering is deferred until ToList at the end, which runs the filter and sort together
        // and snapshots the result.
        var ordered = scripts.Where(script => Matches(script, nameFilter, type, tagsFilter, updatedFilter));

        // Type sorts by its enum name text, not its numeric value. An unknown sort field falls
        // back to ascending name and ignores descending.
        ordered = sortField switch
        {
            ScriptSortField.Name => descending
                ? ordered.OrderByDescending(script => script.Name, StringComparer.OrdinalIgnoreCase)
                : ordered.OrderBy(script => script.Name, StringComparer.OrdinalIgnoreCase),
            ScriptSortField.Type => descending
                ? ordered.OrderByDescending(script => script.Type.ToString(), StringComparer.OrdinalIgnoreCase)
                : ordered.OrderBy(script => script.Type.ToString(), StringComparer.OrdinalIgnoreCase),
            ScriptSortField.Tags => descending
                ? ordered.OrderByDescending(script => script.TagsDisplay, StringComparer.OrdinalIgnoreCase)
                : ordered.OrderBy(script => script.TagsDisplay, StringComparer.OrdinalIgnoreCase),
            ScriptSortField.LastUpdated => descending
                ? ordered.OrderByDescending(script => script.LastUpdatedAt)
                : ordered.OrderBy(script => script.LastUpdatedAt),
            _ => ordered.OrderBy(script => script.Name, StringComparer.OrdinalIgnoreCase),
        };

        return ordered.ToList();
    }

    /// <summary>
    /// A null value counts as empty, so it only matches a blank filter.
    /// </summary>
    static bool Contains(string? value, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        return (value ?? string.Empty).Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
