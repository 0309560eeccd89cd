using System.Text.Json;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Enums;
using TeldaNor.Data;
using Microsoft.EntityFrameworkCore;

namespace TeldaNor.Services.Credentials;

/// <summary>
/// Keeps credential profiles in the CloudCredentials table. The editor never gets a secret back:
/// it learns only which secrets are saved, and a blank secret on save keeps the saved one.
/// </summary>
public sealed class CloudCredentialService : ICloudCredentialService
{
    /// <summary>
    /// One factory for the whole service; every method opens its own short-lived context from it,
    /// so no tracked entity outlives a call.
    /// </summary>
    private readonly IDbContextFactory<TeldaNorDbContext> _contextFactory;

    public CloudCredentialService(IDbContextFactory<TeldaNorDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<CloudCredentialOverview>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var credentials = await context.CloudCredentials.AsNoTracking().ToListAsync(cancellationToken);
        // Sorting runs after the rows are loaded, because a StringComparer cannot be sent to the
        // database. Names that differ only in case stay in the order the database returned them.
        return credentials
            .OrderBy(credential => credential.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ToOverview)
            .ToList();
    }

    /// <summary>
    /// Plain fields come back with their values; secret fields only show up in SavedSecretKeys.
    /// </summary>
    public async Task<CloudCredentialEdit> GetForEditAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var credential = await RequireAsync(id, cancellationToken);
        var values = ParseValues(credential.ValuesJson);
        // Secrets are decided by the credential's current provider schema. Any stored key that is
        // not a secret there comes back in Values.
        var secretKeys = CloudCredentialSchemas.FieldsFor(credential.Provider)
            .Where(field => field.IsSecret)
            .Select(field => field.Key)
            .ToHashSet(StringComparer.Ordinal);

        return new CloudCredentialEdit
        {
            Id = credential.Id,
            Name = credential.Name,
            Provider = credential.Provider,
            SavedSecretKeys = values
                .Where(pair => secretKeys.Contains(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal),
            Values = values
                .Where(pair => !secretKeys.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
        };
    }

    /// <summary>
    /// Unlike GetForEditAsync, this returns secret values too.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetValuesAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var credential = await RequireAsync(id, cancellationToken);
        return ParseValues(credential.ValuesJson);
    }

    public async Task<CloudProvider> GetProviderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var credential = await RequireAsync(id, cancellationToken);
        return credential.Provider;
    }

    /// <summary>
    /// Only the fields of the provider's schema are stored, so switching a credential to another
    /// provider drops the old provider's values.
    /// </summary>
    public async Task<CloudCredentialOverview> SaveAsync(SaveCloudCredentialRequest request, CancellationToken cancellationToken = default)
    {
        // Trimmed before the blank check and the uniqueness test, so " prod " and "prod" are the
        // same name.
        var name = request.Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Name is required.");

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        CloudCredential? credential = null;
        // An Id that matches no row fails rather than creating one. Only a null Id creates a new
        // credential.
        if (request.Id is { } id)
        {
            credential = await context.CloudCredentials.FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
                         ?? throw new InvalidOperationException("Credential was not found.");
        }

        // Names are compared exactly, as the unique index on Name compares them.
        var nameTaken = await context.CloudCredentials.AnyAsync(
            item => item.Name == name && item.Id != request.Id,
            cancellationToken);
        if (nameTaken)
            throw new InvalidOperationException($"A credential named '{name}' already exists.");

        // A new credential has nothing saved, so a blank secret on create counts as missing.
        var saved = credential is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : ParseValues(credential.ValuesJson);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only keys in the requested provider's schema are read. Other entries in request.Values
        // are dropped.
        foreach (var field in CloudCredentialSchemas.FieldsFor(request.Provider))
        {
            // A missing key leaves value null, which is handled the same as a blank value.
            request.Values.TryGetValue(field.Key, out var value);
            // A blank secret on an edit means "keep the saved value", because the form never
            // receives the secret to send it back.
            if (string.IsNullOrWhiteSpace(value)
                && field.IsSecret
                && saved.TryGetValue(field.Key, out var savedValue))
            {
                value = savedValue;
            }

            // Blank optional fields are left out rather than stored empty. A blank required field
            // throws before anything is written.
            if (string.IsNullOrWhiteSpace(value))
            {
                if (field.IsRequired)
                    throw new InvalidOperationException($"{field.Label} is required.");
                continue;
            }

            // Values are stored exactly as sent, without trimming.
            values[field.Key] = value;
        }

        // A new row gets the same instant for CreatedAt and UpdatedAt.
        var now = DateTime.UtcNow;
        if (credential is null)
        {
            credential = new CloudCredential { Id = Guid.NewGuid(), CreatedAt = now };
            context.CloudCredentials.Add(credential);
        }

        credential.Name = name;
        credential.Provider = request.Provider;
        // The whole JSON is replaced, so keys outside the schema are gone after any save.
        credential.ValuesJson = JsonSerializer.Serialize(values);
        credential.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken);
        return ToOverview(credential);
    }

    /// <summary>
    /// An unknown id is ignored, so deleting twice is harmless.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var credential = await context.CloudCredentials.FirstOrDefaultAsync(item => item.Id == id, cancellationToken);
        if (credential is null)
            return;

        context.CloudCredentials.Remove(credential);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// This is an untracked read in its own context. An unknown id throws
    /// InvalidOperationException.
    /// </summary>
    private async Task<CloudCredential> RequireAsync(Guid id, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.CloudCredentials.AsNoTracking().FirstOrDefaultAsync(item => item.Id == id, cancellationToken)
               ?? throw new InvalidOperationException("Credential was not found.");
    }

    /// <summary>
    /// Null, blank or a JSON null give an empty dictionary, and malformed JSON throws
    /// JsonException. The result is always a new ordinal-keyed dictionary that callers may change.
    /// </summary>
    private static Dictionary<string, string> ParseValues(string? valuesJson)
    {
        var values = string.IsNullOrWhiteSpace(valuesJson)
            ? null
            : JsonSerializer.Deserialize<Dictionary<string, string>>(valuesJson);
        return new Dictionary<string, string>(values ?? [], StringComparer.Ordinal);
    }

    private static CloudCredentialOverview ToOverview(CloudCredential credential) => new()
    {
        Id = credential.Id,
        Name = credential.Name,
        Provider = credential.Provider,
        UpdatedAt = credential.UpdatedAt,
    };
}
