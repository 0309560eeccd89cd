using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

/// <summary>Map a filename extension to a <see cref="ScriptType"/> (for import-from-file).</summary>
public static class ScriptTypeFromFileName
{
  /// <summary>
  /// Extension → script type. Multi-variant extensions collapse to the runtime TeldaNor ships
  /// for that language (e.g. <c>.ts</c> → JavaScript runtime, <c>sh</c>/<c>zsh</c> → Bash).
  /// </summary>
  /// <returns>True when the extension maps to a known script type.</returns>
  public static bool TryDetect(string? name, out ScriptType scriptType)
  {
    // The out value defaults to Bash even on failure; callers must check the return value, not the
    // type.
    scriptType = ScriptType.Bash;
    if (string.IsNullOrWhiteSpace(name)) return false;

    // Lower-casing makes detection case-insensitive, so "RUN.PS1" maps to PowerShell. A name with
    // no dot yields an empty extension and hits the null arm.
    var ext = System.IO.Path.GetExtension(name.Trim()).ToLowerInvariant();
    ScriptType? mapped = ext switch
    {
      ".py" or ".pyw" => ScriptType.Python,
      ".js" or ".ts" or ".mjs" or ".cjs" => ScriptType.JavaScript,
      ".sh" or ".zsh" or ".ksh" or ".bash" => ScriptType.Bash,
      ".ps1" or ".psm1" or ".psd1" => ScriptType.PowerShell,
      ".java" => ScriptType.Java,
      ".cs" or ".csx" => ScriptType.CSharp,
      ".sql" => ScriptType.Sql,
      ".txt" => ScriptType.TextSnippet,
      _ => null
    };

    // Unlisted extensions return false, leaving scriptType at its Bash default.
    if (mapped is not { } kind) return false;
    scriptType = kind;
    return true;
  }
}
