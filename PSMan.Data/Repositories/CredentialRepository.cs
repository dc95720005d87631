/*
 * Reads, writes and usage stamps for credential profiles on the shared context. Each write method
 * saves immediately.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class CredentialRepository
{
    private readonly PsManDbContext _db;

    public CredentialRepository(PsManDbContext db) => _db = db;

    public async Task<List<CredentialProfile>> GetAllAsync() =>
        await _db.CredentialProfiles.ToListAsync();

    public async Task<CredentialProfile?> GetByIdAsync(Guid id) =>
        await _db.CredentialProfiles.FindAsync(id);

    public async Task<CredentialProfile> CreateAsync(CredentialProfile profile)
    {
        // Any Id or timestamps the caller set are overwritten, so a created profile always gets a
        // fresh key.
        profile.Id = Guid.NewGuid();
        profile.CreatedAt = DateTime.UtcNow;
        profile.UpdatedAt = DateTime.UtcNow;
        _db.CredentialProfiles.Add(profile);
        await _db.SaveChangesAsync();
        return profile;
    }

    public async Task<CredentialProfile?> UpdateAsync(CredentialProfile profile)
    {
        profile.UpdatedAt = DateTime.UtcNow;
        // Update marks every column as modified, including CreatedAt. A profile object that lacks
        // its stored CreatedAt would overwrite it.
        _db.CredentialProfiles.Update(profile);
        await _db.SaveChangesAsync();
        return profile;
    }

    public async Task DeleteAsync(Guid id)
    {
        var entity = await _db.CredentialProfiles.FindAsync(id);
        // An unknown id is a silent no-op.
        if (entity is not null)
        {
            _db.CredentialProfiles.Remove(entity);
            await _db.SaveChangesAsync();
        }
    }

    public async Task RecordUsageAsync(Guid id, Guid scriptId, bool succeeded, string? failureReason)
    {
        var entity = await _db.CredentialProfiles.FindAsync(id);
        if (entity is null) return;
        entity.LastUsedAt = DateTime.UtcNow;
        entity.LastUsedByScriptId = scriptId;
        entity.LastRunSucceeded = succeeded;
        // All four fields are overwritten together. A successful run with a null reason clears the
        // earlier failure reason.
        entity.LastFailureReason = failureReason;
        await _db.SaveChangesAsync();
    }
}
