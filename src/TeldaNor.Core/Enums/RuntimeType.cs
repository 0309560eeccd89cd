/*
 * Runtime kinds numbered from one, so zero matches no member.
 */
namespace TeldaNor.Core.Enums;

public enum RuntimeType
{
    LocalProcess = 1,
    Docker       = 2,
}
