using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

/// <summary>
/// The parameter engine. A parameter is a <c>TeldaNor:name</c> marker in the script text, wrapped in
/// the language's inline comment (<c>/*…*/</c> for C#, Java, JavaScript and SQL, <c>&lt;#…#&gt;</c> for
/// PowerShell) so the editor's highlighting sets it apart from code; languages without an inline
/// comment (Bash, Python, text) use <c>{{…}}</c>. <c>=default</c> gives a default value and a
/// <c>!</c> after the name marks the value as sensitive, e.g. <c>{{TeldaNor:region=eu-west-1}}</c>
/// or <c>/*TeldaNor:password!*/</c>. Values are stored as a JSON object of name to value; a
/// sensitive value is stored as <c>{"value":"…","sensitive":true}</c> so the flag survives.
/// </summary>
public static class ScriptParameters
{
    private const string Mask = "••••••";

    private static readonly Regex NamePattern = new("^[A-Za-z_][A-Za-z0-9_]*$");

    /// <summary>
    /// Each name once, in the order of its first marker; a later marker of the same name only adds a
    /// default the first lacked, and any marker flagged sensitive makes the parameter sensitive.
    /// </summary>
    public static IEnumerable<ScriptParameter> Discover(string? content, ScriptType type)
    {
        var found = new List<ScriptParameter>();
        if (string.IsNullOrEmpty(content))
        {
            return found;
        }

        foreach (Match match in MarkerPattern(type).Matches(content))
        {
            var name = match.Groups["name"].Value;
            var defaultValue = match.Groups["default"].Success ? match.Groups["default"].Value : null;
            var isSensitive = match.Groups["sensitive"].Success;
            var index = found.FindIndex(parameter => parameter.Name == name);
            if (index < 0)
            {
                found.Add(new ScriptParameter(name, defaultValue, isSensitive));
            }
            else
            {
                found[index] = found[index] with
                {
                    DefaultValue = found[index].DefaultValue ?? defaultValue,
                    IsSensitive = found[index].IsSensitive || isSensitive
                };
            }
        }

        return found;
    }

    /// <summary>
    /// Replaces every marker with its value; a parameter without a value gets its default, or an
    /// empty string when it has none. Values for names the script does not use are ignored, so
    /// <paramref name="resolved"/> lists exactly the script's parameters as they were run.
    /// </summary>
    public static string Prepare(
        string content,
        ScriptType type,
        IReadOnlyList<ScriptParameterValue>? values,
        out IReadOnlyList<ScriptParameterValue> resolved)
    {
        var given = new Dictionary<string, ScriptParameterValue>(StringComparer.Ordinal);
        foreach (var value in values ?? [])
        {
            given.TryAdd(value.Name, value);
        }

        var resolvedValues = Discover(content, type)
            .Select(parameter => given.TryGetValue(parameter.Name, out var value)
                ? new ScriptParameterValue(parameter.Name, value.Value ?? string.Empty, parameter.IsSensitive || value.IsSensitive)
                : new ScriptParameterValue(parameter.Name, parameter.DefaultValue ?? string.Empty, parameter.IsSensitive))
            .ToList();
        resolved = resolvedValues;

        if (resolvedValues.Count == 0)
        {
            return content ?? string.Empty;
        }

        var byName = resolvedValues.ToDictionary(value => value.Name, value => value.Value, StringComparer.Ordinal);
        return MarkerPattern(type).Replace(content, match => byName[match.Groups["name"].Value]);
    }

    /// <summary>
    /// Null for no values, so a run without parameters stores nothing and a set falls back to "{}".
    /// </summary>
    public static string? ToJson(IReadOnlyList<ScriptParameterValue> values)
    {
        if (values is null || values.Count == 0)
        {
            return null;
        }

        var root = new JsonObject();
        foreach (var value in values)
        {
            root[value.Name] = value.IsSensitive
                ? new JsonObject { ["value"] = value.Value, ["sensitive"] = true }
                : JsonValue.Create(value.Value);
        }

        return root.ToJsonString();
    }

    /// <summary>
    /// Reads what <see cref="ToJson"/> writes. Blank or broken JSON gives no values rather than an
    /// exception, because sets parse their values on every read from the UI.
    /// </summary>
    public static IReadOnlyList<ScriptParameterValue> ParseValues(string? valuesJson)
    {
        if (string.IsNullOrWhiteSpace(valuesJson))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(valuesJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return [];
            }

            var values = new List<ScriptParameterValue>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.Object)
                {
                    var value = property.Value.TryGetProperty("value", out var stored) ? TextOf(stored) : string.Empty;
                    var isSensitive = property.Value.TryGetProperty("sensitive", out var flag)
                                      && flag.ValueKind == JsonValueKind.True;
                    values.Add(new ScriptParameterValue(property.Name, value, isSensitive));
                }
                else
                {
                    values.Add(new ScriptParameterValue(property.Name, TextOf(property.Value)));
                }
            }

            return values;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// One line for the run history, e.g. <c>Set "prod" · region=eu-west-1, password=••••••</c>;
    /// sensitive values stay hidden. Empty when there is neither a set nor a value, so the history
    /// hides the section.
    /// </summary>
    public static string FormatForDisplay(string? parametersJson, string? parameterSetName)
    {
        var values = string.Join(
            ", ",
            ParseValues(parametersJson).Select(value => $"{value.Name}={(value.IsSensitive ? Mask : value.Value)}"));

        if (string.IsNullOrWhiteSpace(parameterSetName))
        {
            return values;
        }

        var set = $"Set \"{parameterSetName.Trim()}\"";
        return values.Length == 0 ? set : $"{set} · {values}";
    }

    /// <summary>
    /// Set names are trimmed and must not be blank; the trimmed name is what is matched and stored.
    /// </summary>
    public static bool TryNormalizeSetName(string? name, out string setName, out string? error)
    {
        setName = (name ?? string.Empty).Trim();
        if (setName.Length == 0)
        {
            error = "Enter a name for the parameter set.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>The editor's line on how to write a parameter in this language.</summary>
    public static string Hint(ScriptType type)
    {
        var (open, close) = Delimiters(type);
        return $"Parameters: write {open}TeldaNor:name{close} or {open}TeldaNor:name=default{close} where a value goes; "
               + "add ! after the name for a sensitive value. Or select text and choose Generate Parameter…";
    }

    /// <summary>
    /// A parameter name from the selected text: letters and digits kept in lower case, every other
    /// run of characters becomes one underscore, e.g. "eu-west-1" gives "eu_west_1".
    /// </summary>
    public static string SuggestName(string selectedText)
    {
        var builder = new StringBuilder();
        foreach (var ch in (selectedText ?? string.Empty).Trim())
        {
            if (builder.Length >= 32)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
            else if (builder.Length > 0 && builder[^1] != '_')
            {
                builder.Append('_');
            }
        }

        var name = builder.ToString().Trim('_');
        if (name.Length == 0)
        {
            return "param";
        }

        return char.IsAsciiDigit(name[0]) ? "param_" + name : name;
    }

    /// <summary>
    /// Replaces the selection with a marker named <paramref name="name"/>. The selected text becomes
    /// the default; for a sensitive parameter it is left out, so the secret leaves the script.
    /// </summary>
    public static bool TryParameterizeSelection(
        string text,
        int selectionStart,
        int selectionLength,
        ScriptType type,
        string name,
        out ScriptParameterEdit edit,
        out string error,
        bool isSensitive = false)
    {
        edit = new ScriptParameterEdit(selectionStart, 0, string.Empty);
        text ??= string.Empty;
        name = (name ?? string.Empty).Trim();

        if (selectionStart < 0 || selectionLength <= 0 || selectionStart + selectionLength > text.Length)
        {
            error = "Select the text to turn into a parameter.";
            return false;
        }

        var selected = text.Substring(selectionStart, selectionLength);
        if (string.IsNullOrWhiteSpace(selected) || selected.Contains('\n') || selected.Contains('\r'))
        {
            error = "Select text on a single line.";
            return false;
        }

        if (!NamePattern.IsMatch(name))
        {
            error = "Use letters, digits and _ for the parameter name, starting with a letter or _.";
            return false;
        }

        foreach (Match match in MarkerPattern(type).Matches(text))
        {
            if (selectionStart < match.Index + match.Length && match.Index < selectionStart + selectionLength)
            {
                error = "The selection overlaps an existing parameter.";
                return false;
            }
        }

        var (open, close) = Delimiters(type);
        if (!isSensitive && selected.Contains(close, StringComparison.Ordinal))
        {
            error = $"The selection contains \"{close}\", which would end the parameter marker.";
            return false;
        }

        var marker = isSensitive
            ? $"{open}TeldaNor:{name}!{close}"
            : $"{open}TeldaNor:{name}={selected}{close}";
        edit = new ScriptParameterEdit(selectionStart, selectionLength, marker);
        error = string.Empty;
        return true;
    }

    private static (string Open, string Close) Delimiters(ScriptType type) => type switch
    {
        ScriptType.CSharp or ScriptType.Java or ScriptType.JavaScript or ScriptType.Sql => ("/*", "*/"),
        ScriptType.PowerShell => ("<#", "#>"),
        _ => ("{{", "}}"),
    };

    /// <summary>The default stops at the first closing delimiter and never spans lines.</summary>
    private static Regex MarkerPattern(ScriptType type)
    {
        var (open, close) = Delimiters(type);
        return new Regex(
            Regex.Escape(open)
            + @"TeldaNor:(?<name>[A-Za-z_][A-Za-z0-9_]*)(?<sensitive>!)?(?:=(?<default>[^\r\n]*?))?"
            + Regex.Escape(close));
    }

    private static string TextOf(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => element.GetRawText(),
    };
}
