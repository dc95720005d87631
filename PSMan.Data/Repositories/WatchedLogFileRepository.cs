/*
 * Stores the log files watched for each script, listed by Label. UpsertAsync looks the entry up by
 * Id to choose between insert and update. That way a caller-supplied Id for a new row is kept, and
 * an update copies values onto the tracked row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class WatchedLogFileRepository
{
    private readonly PsManDbContext _db;

    public WatchedLogFileRepository(PsManDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<WatchedLogFile>> GetByScriptIdAsync(Guid scriptId)
    {
        return await _db.WatchedLogFiles
            .Where(x => x.ScriptId == scriptId)
            .OrderBy(x => x.Label)
            .ToListAsync();
    }

    public async Task<WatchedLogFile?> GetByIdAsync(Guid id)
    {
        return await _db.WatchedLogFiles.FindAsync(id);
    }

    public async Task<WatchedLogFile> UpsertAsync(WatchedLogFile entry)
    {
        var existing = await _db.WatchedLogFiles.FindAsync(entry.Id);
        if (existing == null)
        {
            // A new Id is generated only when none was given; a caller's Id without a row is
            // inserted under that Id.
            if (entry.Id == Guid.Empty) entry.Id = Guid.NewGuid();
            _db.WatchedLogFiles.Add(entry);
        }
        else
        {
            // SetValues copies the incoming values onto the tracked row, so the object passed in
            // stays untracked.
            _db.Entry(existing).CurrentValues.SetValues(entry);
        }
        await _db.SaveChangesAsync();
        // Returns the caller's object, which is also the tracked one on insert but not on update.
        return entry;
    }

    public async Task DeleteAsync(Guid id)
    {
        var entry = await _db.WatchedLogFiles.FindAsync(id);
        if (entry != null)
        {
            _db.WatchedLogFiles.Remove(entry);
            await _db.SaveChangesAsync();
        }
    }
}
