/*
 * Script run states numbered from one, so zero matches no member.
 */
namespace TeldaNor.Core.Enums;

public enum RunStatus
{
    Pending   = 1,
    Running   = 2,
    Succeeded = 3,
    Failed    = 4,
    Cancelled = 5,
    TimedOut  = 6,
}
