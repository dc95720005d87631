/*
 * Stores script runs and their log streams through one EF Core context, and every write saves at
 * once. A run is created with a fresh Id and a UTC start time, then updated as it progresses, and
 * log stream rows are added against it. The reads fetch one run with its streams, a filtered page
 * of runs, the latest run of a script, or the streams of a run. ResetStuckRunsAsync moves every
 * run still marked Running to Failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Enums;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class RunRepository
{
    private readonly PsManDbContext _db;

    public RunRepository(PsManDbContext db)
    {
        _db = db;
    }

    public async Task<ScriptRun> CreateAsync(ScriptRun run)
    {
        run.Id = Guid.NewGuid();
        run.StartedAt = DateTime.UtcNow;
        _db.ScriptRuns.Add(run);
        await _db.SaveChangesAsync();
        return run;
    }

    public async Task<ScriptRun?> GetByIdAsync(Guid id)
    {
        return await _db.ScriptRuns
            .Include(r => r.LogStreams)
            .FirstOrDefaultAsync(r => r.Id == id);
    }

    /// <summary>
    /// Page is 1-based: page 3 with pageSize 20 skips 40 rows and takes rows 41 to 60, newest
    /// first. The from and to bounds are both inclusive and compare against StartedAt.
    /// </summary>
    public async Task<(List<ScriptRun> Items, int TotalCount)> GetPagedAsync(
        Guid? scriptId, int page, int pageSize,
        RunStatus? filterStatus = null,
        DateTime? from = null, DateTime? to = null)
    {
        var query = _db.ScriptRuns.AsQueryable();

        if (scriptId.HasValue)
            query = query.Where(r => r.ScriptId == scriptId.Value);
        if (filterStatus.HasValue)
            query = query.Where(r => r.Status == filterStatus.Value);
        if (from.HasValue)
            query = query.Where(r => r.StartedAt >= from.Value);
        if (to.HasValue)
            query = query.Where(r => r.StartedAt <= to.Value);

        // The count is taken on the filtered query before paging, so TotalCount is the number of
        // matching runs across all pages.
        var totalCount = await query.CountAsync();

        var items = await query
            .Include(r => r.Script)
            .OrderByDescending(r => r.StartedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return (items, totalCount);
    }

    public async Task<ScriptRun?> GetLastRunAsync(Guid scriptId)
    {
        return await _db.ScriptRuns
            .Where(r => r.ScriptId == scriptId)
            .OrderByDescending(r => r.StartedAt)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Works for a run loaded by this context and for a detached copy.
    /// </summary>
    public async Task UpdateAsync(ScriptRun run)
    {
        var entry = _db.Entry(run);
        if (entry.State == EntityState.Detached)
        {
            _db.ScriptRuns.Attach(run);
        }

        // Marking the whole entity Modified makes SaveChanges write every column, not only the
        // ones that changed since loading.
        entry.State = EntityState.Modified;
        await _db.SaveChangesAsync();
    }

    public async Task AddLogStreamAsync(RunLogStream stream)
    {
        stream.Id = Guid.NewGuid();
        _db.RunLogStreams.Add(stream);
        await _db.SaveChangesAsync();
    }

    public async Task<List<RunLogStream>> GetLogStreamsAsync(Guid runId)
    {
        return await _db.RunLogStreams
            .Where(s => s.ScriptRunId == runId)
            .OrderBy(s => s.StreamType)
            .ToListAsync();
    }

    /// <summary>One log stream with its run, whose LogFolder locates the stream's file.</summary>
    public async Task<RunLogStream?> GetLogStreamAsync(Guid id)
    {
        return await _db.RunLogStreams
            .Include(s => s.ScriptRun)
            .FirstOrDefaultAsync(s => s.Id == id);
    }

    /// <summary>
    /// Setzt hängende Runs im Status Running auf Failed.
    /// </summary>
    public async Task<int> ResetStuckRunsAsync()
    {
        var stuckRuns = await _db.ScriptRuns
            .Where(r => r.Status == RunStatus.Running)
            .ToListAsync();

        foreach (var run in stuckRuns)
        {
            run.Status = RunStatus.Failed;
            // A completion time that is already set is kept; only missing ones get the current UTC
            // time.
            run.CompletedAt = run.CompletedAt ?? DateTime.UtcNow;
            run.ErrorSummary = "Reset by database cleanup (service was not running).";
        }

        // With nothing to reset, no save is issued.
        if (stuckRuns.Count > 0)
            await _db.SaveChangesAsync();

        return stuckRuns.Count;
    }
}
