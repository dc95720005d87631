using System.Text.Json.Serialization;
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class CredentialProfile
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string? Domain { get; set; }

    /// <summary>
    /// Default logon type for running under this profile's account.
    /// </summary>
    public LogonType LogonType { get; set; } = LogonType.LOGON32_LOGON_SERVICE;

    /// <summary>
    /// Never stored as plaintext — DPAPI-encrypted and base64-encoded.
    /// </summary>
    public string? EncryptedPassword { get; set; }

    /// <summary>True on the built-in "(No credential)" sentinel row.</summary>
    public bool IsService { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    // Last use by a run; only the latest is kept.
    public DateTime? LastUsedAt { get; set; }
    public Guid? LastUsedByScriptId { get; set; }
    public bool? LastRunSucceeded { get; set; }
    public string? LastFailureReason { get; set; }

    [JsonIgnore]
    public ICollection<Script> Scripts { get; set; } = new List<Script>();
}
