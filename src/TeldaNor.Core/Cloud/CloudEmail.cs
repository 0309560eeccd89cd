namespace TeldaNor.Core.Cloud;

/// <summary>
/// One normal form for account emails, so login, registration and member lookups match
/// regardless of case or stray spaces.
/// </summary>
public static class CloudEmail
{
    public static bool TryNormalize(string? input, out string email, out string? error)
    {
        email = (input ?? string.Empty).Trim().ToLowerInvariant();
        if (email.Length == 0)
        {
            error = "Enter an email address.";
            return false;
        }

        var at = email.IndexOf('@');
        var domain = at < 0 ? string.Empty : email[(at + 1)..];
        if (at <= 0
            || email.LastIndexOf('@') != at
            || email.Any(char.IsWhiteSpace)
            || domain.Length < 3
            || !domain.Contains('.')
            || domain.StartsWith('.')
            || domain.EndsWith('.'))
        {
            error = "Enter a valid email address.";
            return false;
        }

        error = null;
        return true;
    }
}
