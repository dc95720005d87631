/*
 * Message shapes for the credential-profile IPC commands: list, get, create, update, delete and
 * test. Reads return CredentialProfileSummaryDto, which has no password field, so the only
 * password on the wire is the one a create or update request carries. Update reuses every create
 * field by inheritance and adds the target id and a ChangePassword flag.
 */
using PSMan.Core.Ipc.Dtos;

namespace PSMan.Core.Ipc.Commands;

/// <summary>What clients see of a credential profile: never its password.</summary>
public class CredentialProfileSummaryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
}

public class GetCredentialsResponse
{
    public List<CredentialProfileSummaryDto> Credentials { get; set; } = [];
}

#region get-credential

public class GetCredentialRequest
{
    public Guid CredentialId { get; set; }
}

public class GetCredentialResponse
{
    /// <summary>
    /// Declared non-null but defaults to null (null!), so a freshly built response has no
    /// credential until one is assigned.
    /// </summary>
    public CredentialProfileSummaryDto Credential { get; set; } = null!;
}

#endregion

public class CreateCredentialRequest
{
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>Plain text on the pipe only; the service stores it encrypted.</summary>
    public string Password { get; set; } = string.Empty;
}

public class CreateCredentialResponse
{
    public Guid CredentialId { get; set; }
}

#region update-credential

public class UpdateCredentialRequest : CreateCredentialRequest
{
    public Guid CredentialId { get; set; }
    /// <summary>
    /// Because Password is inherited, an update request always carries a Password value (empty by
    /// default); this flag sits beside it.
    /// </summary>
    public bool ChangePassword { get; set; }
}

public class UpdateCredentialResponse
{
    public bool Updated { get; set; }
}

#endregion

#region delete-credential

public class DeleteCredentialRequest
{
    public Guid CredentialId { get; set; }
}

public class DeleteCredentialResponse
{
    public bool Deleted { get; set; }
}

#endregion

#region test-credential

public class TestCredentialRequest
{
    public Guid CredentialId { get; set; }
}

public class TestCredentialResponse
{
    public bool Success { get; set; }
    /// <summary>Populated when Success is false.</summary>
    public string? FailureReason { get; set; }
}

#endregion
