using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Scripts;

/// <summary>Container-side (or temp-dir) script file name based on <see cref="ScriptType"/>.</summary>
public static class ScriptTempFile
{
  public static string Extension(ScriptType scriptType) => scriptType switch
  {
    ScriptType.Python => ".py",
    ScriptType.JavaScript => ".js",
    ScriptType.Bash => ".sh",
    ScriptType.PowerShell => ".ps1",
    ScriptType.Java => ".java",
    ScriptType.CSharp => ".csx",
    ScriptType.Sql => ".sql",
    _ => ".txt"
  };

  /// <summary>File name fallback (used when run name is blank).</summary>
  public static string FileName(ScriptType scriptType) => "script" + Extension(scriptType);

  /// <summary>
  /// Add the runtime-matching extension if <paramref name="name"/> has none / wrong one,
  /// so <c>Untitled</c> becomes <c>Untitled.sh</c>.
  /// </summary>
  public static string EnsureExtension(string? name, ScriptType scriptType)
  {
    // Blank or null names return an empty string unchanged; callers fall back to FileName for that
    // case.
    var trimmed = (name ?? string.Empty).Trim();
    if (trimmed.Length == 0) return trimmed;

    var ext = Extension(scriptType);
    // Case-insensitive, so "RUN.PY" is kept as is for Python rather than becoming "RUN.PY.py".
    if (trimmed.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return trimmed;

    // Drop any existing extension before appending the correct one.
    if (Path.HasExtension(trimmed))
    {
      var bare = Path.GetFileNameWithoutExtension(trimmed);
      // A name such as ".bashrc" has an extension but an empty stem, so it keeps the whole name
      // and appends: ".bashrc.sh".
      if (!string.IsNullOrEmpty(bare)) return bare + ext;
    }

    return trimmed + ext;
  }
}
