using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// Picks the runtime a script type runs with when the script version pins none.
/// </summary>
public interface IRuntimeResolver
{
    Runtime ResolveDefaultRuntime(ScriptType scriptType);

    Task<Runtime> ResolveDefaultRuntimeAsync(ScriptType scriptType);

    /// <summary>
    /// One body for every resolver, so local and Docker runs resolve the same way whichever
    /// resolver is registered. Local runs use the default runtime; Docker runs use the
    /// interpreter of the script type's catalog entry inside the chosen image (or the catalog
    /// image when none is chosen). Returns null when the type has no Docker catalog entry.
    /// </summary>
    Runtime? ResolveRuntime(ScriptType scriptType, ExecutionTarget target, string? dockerImage)
    {
        if (target != ExecutionTarget.Docker)
        {
            return ResolveDefaultRuntime(scriptType);
        }

        var spec = DockerRuntimes.Catalog.FirstOrDefault(candidate => candidate.ScriptType == scriptType);
        if (spec is null)
        {
            return null;
        }

        return new Runtime
        {
            Name = spec.Name,
            Type = RuntimeType.Docker,
            Command = spec.Command,
            Arguments = spec.Arguments,
            DockerImage = string.IsNullOrWhiteSpace(dockerImage) ? spec.Image : dockerImage.Trim(),
        };
    }
}
