/*
 * Runs the docker command line with an argument list and returns a result.
 */
namespace TeldaNor.Core.Runtimes;

public interface IDockerCli
{
    Task<DockerCliResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken);
}
