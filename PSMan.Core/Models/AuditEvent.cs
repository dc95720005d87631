/*
 * Record of one audited action: its type and time, the affected entity, who asked for it, and
 * optional JSON details.
 */
using PSMan.Core.Enums;

namespace PSMan.Core.Models;

public class AuditEvent
{
    public Guid Id { get; set; }
    public DateTime OccurredAt { get; set; }
    public AuditEventType EventType { get; set; }
    public string? EntityType { get; set; }         // "Script", "CredentialProfile", "Settings"
    public Guid? EntityId { get; set; }
    /// <summary>
    /// Non-null by declaration, but null until set.
    /// </summary>
    public string Summary { get; set; } = null!;
    public string? Details { get; set; }             // JSON
    public string? InitiatedBy { get; set; }          // Windows identity of requesting client
}
