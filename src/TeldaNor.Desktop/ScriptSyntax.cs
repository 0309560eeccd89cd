/*
 * Selects a TextMate grammar for the editor from a script type. Apply looks up each file extension
 * mapped to the type in the registry and uses the first language whose scope is non-blank. If none
 * gives a scope, it uses a fixed scope name for that type.
 */
using TeldaNor.Core.Enums;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;

namespace TeldaNor.Desktop;

internal static class ScriptSyntax
{
    public static void Apply(TextMate.Installation installation, RegistryOptions options, ScriptType scriptType)
    {
        string? scope = null;
        // For C#, ".cs" is tried before ".csx", and the loop stops at the first non-blank scope.
        foreach (var extension in ExtensionsFor(scriptType))
        {
            var language = options.GetLanguageByExtension(extension);
            // Extensions the registry has no language for are skipped.
            if (language is null) continue;

            scope = options.GetScopeByLanguageId(language.Id);
            if (!string.IsNullOrWhiteSpace(scope)) break;
        }

        // A blank scope takes the fixed one too; unknown script types fall back to a null scope,
        // which the editor receives as is.
        installation.SetGrammar(string.IsNullOrWhiteSpace(scope) ? FallbackScope(scriptType) : scope);
    }

    /// <summary>
    /// Any type not listed maps to ".txt" and still goes through the registry lookup.
    /// </summary>
    private static string[] ExtensionsFor(ScriptType scriptType) => scriptType switch
    {
        ScriptType.Python => [".py"],
        ScriptType.JavaScript => [".js"],
        ScriptType.Bash => [".sh"],
        ScriptType.PowerShell => [".ps1"],
        ScriptType.Java => [".java"],
        ScriptType.CSharp => [".cs", ".csx"],
        ScriptType.Sql => [".sql"],
        _ => [".txt"],
    };

    /// <summary>
    /// These scope names are used only when the registry lookup yields nothing usable.
    /// </summary>
    private static string? FallbackScope(ScriptType scriptType) => scriptType switch
    {
        ScriptType.Python => "source.python",
        ScriptType.JavaScript => "source.js",
        ScriptType.Bash => "source.shell",
        ScriptType.PowerShell => "source.powershell",
        ScriptType.Java => "source.java",
        ScriptType.CSharp => "source.cs",
        ScriptType.Sql => "source.sql",
        _ => null,
    };
}
