/*
 * Writes one audit record per call and saves it at once, with a new Guid and the current UTC time.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Enums;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class AuditRepository
{
    private readonly PsManDbContext _db;

    public AuditRepository(PsManDbContext db) => _db = db;

    public async Task LogAsync(AuditEventType type, string? entityType = null, Guid? entityId = null,
        string? summary = null, string? details = null, string initiatedBy = "Service")
    {
        _db.AuditEvents.Add(new AuditEvent
        {
            Id = Guid.NewGuid(),
            OccurredAt = DateTime.UtcNow,
            EventType = type,
            EntityType = entityType,
            EntityId = entityId,
            Summary = summary,
            Details = details,
            InitiatedBy = initiatedBy
        });
        // This saves every pending change on the shared context, not just the audit row. A
        // LogAsync call made in the middle of an edit also commits that edit.
        await _db.SaveChangesAsync();
    }
}
