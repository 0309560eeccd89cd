/*
 * Builds script execution options from a run request: each credential id is resolved to its
 * provider and stored values, mapped into environment variables and secret files, and then the
 * request's extra variables are validated and layered on top. Credentials are fetched one at a
 * time, in request order. A null request gives options holding only the script type plus empty
 * environment and file lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Core.Executions;

namespace TeldaNor.Services.Execution;

/// <summary>
/// Builds run execution options from cloud credential ids and extra variables.
/// </summary>
public sealed class CredentialRunEnvironmentProvider : IRunEnvironmentProvider
{
    private readonly ICloudCredentialService _credentials;

    public CredentialRunEnvironmentProvider(ICloudCredentialService credentials)
    {
        _credentials = credentials;
    }

    public async Task<ScriptExecutionOptions> BuildAsync(
        ScriptType scriptType,
        ExecutionTarget executionTarget,
        RunEnvironmentRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        // Ordinal keys make names case-sensitive, and assigning by key means a later value for the
        // same name replaces an earlier one.
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        var files = new List<RunSecretFile>();

        if (request is not null)
        {
            foreach (var credentialId in request.CredentialIds)
            {
                // Two service calls per credential; an exception from either, or from the mapper,
                // stops the build and propagates to the caller.
                var provider = await _credentials.GetProviderAsync(credentialId, cancellationToken);
                var values = await _credentials.GetValuesAsync(credentialId, cancellationToken);
                var mapped = CloudCredentialMapper.Map(credentialId, provider, values);
                // When two credentials map the same variable name, the one listed later in
                // CredentialIds wins.
                foreach (var variable in mapped.Variables)
                    variables[variable.Name] = variable.Value;
                files.AddRange(mapped.Files);
            }

            // Extra variables are applied after all credentials, so an extra variable overrides a
            // credential variable of the same normalized name.
            foreach (var variable in request.ExtraVariables)
            {
                // A name that fails normalization, or normalizes to null, aborts the whole build
                // with the normalizer's error message.
                if (!EnvironmentVariableName.TryNormalize(variable.Name, out var normalizedName, out var error)
                    || normalizedName is null)
                {
                    throw new InvalidOperationException(error);
                }

                // A null value is stored as an empty string, so the variable is still set for the
                // script.
                variables[normalizedName] = variable.Value ?? string.Empty;
            }
        }

        var environment = new List<RunEnvironmentVariable>();
        foreach (var (key, value) in variables)
            environment.Add(new RunEnvironmentVariable(key, value));

        return new ScriptExecutionOptions
        {
            ScriptType = scriptType,
            Environment = environment,
            SecretFiles = files,
        };
    }
}
