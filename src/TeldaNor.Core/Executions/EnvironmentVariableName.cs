using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace TeldaNor.Core.Executions;

/// <summary>
/// The rule for user-typed variable names: trimmed, letters, digits and underscores, not starting
/// with a digit, so the same name works in every shell and in <c>docker run -e</c>.
/// </summary>
public static class EnvironmentVariableName
{
    private static readonly Regex Pattern = new("^[A-Za-z_][A-Za-z0-9_]*$");

    public static bool TryNormalize(string? name, [NotNullWhen(true)] out string? normalized, out string error)
    {
        var trimmed = (name ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            normalized = null;
            error = "Enter a name for each environment variable.";
            return false;
        }

        if (!Pattern.IsMatch(trimmed))
        {
            normalized = null;
            error = $"\"{trimmed}\" is not a valid variable name. Use letters, digits and _, and do not start with a digit.";
            return false;
        }

        normalized = trimmed;
        error = string.Empty;
        return true;
    }
}
