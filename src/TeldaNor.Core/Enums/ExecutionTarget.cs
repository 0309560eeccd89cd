/*
 * Where a script runs; Local is zero, so it is the default.
 */
namespace TeldaNor.Core.Enums;

public enum ExecutionTarget
{
    Local = 0,
    Docker = 1,
}
