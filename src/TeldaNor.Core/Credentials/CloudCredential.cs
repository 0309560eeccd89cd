using TeldaNor.Core.Enums;

namespace TeldaNor.Core.Credentials;

/// <summary>
/// A saved credential profile. Its fields follow <see cref="CloudCredentialSchemas"/> for the
/// provider and are kept together as one JSON object, so a provider can gain fields without a schema
/// change. Names are unique.
/// </summary>
public class CloudCredential
{
    public Guid Id { get; set; }

    public string Name { get; set; } = null!;

    public CloudProvider Provider { get; set; }

    /// <summary>JSON object: { "fieldKey": "value", ... }</summary>
    public string ValuesJson { get; set; } = "{}";

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
