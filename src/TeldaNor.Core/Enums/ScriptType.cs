/*
 * Script languages plus TextSnippet, numbered from zero, so Bash is the default.
 */
namespace TeldaNor.Core.Enums;

public enum ScriptType
{
    Bash           = 0,
    PowerShell     = 1,
    Python         = 2,
    Java           = 3,
    JavaScript     = 4,
    CSharp         = 5,
    Sql            = 6,
    TextSnippet    = 7,
}
