/*
 * Docker states: running, installed with daemon stopped, or absent.
 */
namespace TeldaNor.Core.Runtimes;

public enum DockerAvailability
{
    Running,
    DaemonStopped,
    NotInstalled,
}
