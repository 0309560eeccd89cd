using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Runtimes;

/// <summary>
/// One managed runtime image: its tag, the context folder under <c>docker/runtimes</c>, its
/// default base image, and the interpreter that runs its script type inside the container.
/// </summary>
/// <param name="Arguments">Split on spaces by the docker run builder; may hold <c>{scriptFile}</c>.</param>
public sealed record DockerRuntimeSpec(
    string Name,
    string Image,
    string ContextFolder,
    string BaseImage,
    ScriptType ScriptType,
    string Command,
    string? Arguments);
