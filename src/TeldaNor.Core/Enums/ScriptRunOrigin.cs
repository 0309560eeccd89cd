/*
 * Run started by hand or by schedule; zero matches no member.
 */
namespace TeldaNor.Core.Enums;

public enum ScriptRunOrigin
{
    Manual    = 1,
    Scheduled = 2,
}
