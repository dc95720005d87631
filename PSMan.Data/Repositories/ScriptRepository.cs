/*
 * Manages script rows and the single trigger attached to each script. Reads eagerly load the
 * trigger and credential profile, and GetByIdAsync also loads the variables. Creating a script
 * assigns its Id and timestamps and, when no log folder name is given, derives one from the name.
 * The trigger methods depend on the Trigger navigation having been loaded, as the reads here do,
 * to tell an insert from an update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class ScriptRepository
{
    private readonly PsManDbContext _db;

    public ScriptRepository(PsManDbContext db)
    {
        _db = db;
    }

    public async Task<List<Script>> GetAllAsync()
    {
        return await _db.Scripts
            .Include(s => s.Trigger)
            .Include(s => s.CredentialProfile)
            .OrderBy(s => s.Name)
            .ToListAsync();
    }

    public async Task<Script?> GetByIdAsync(Guid id)
    {
        return await _db.Scripts
            .Include(s => s.Trigger)
            .Include(s => s.CredentialProfile)
            .Include(s => s.Variables)
            .FirstOrDefaultAsync(s => s.Id == id);
    }

    public async Task<Script> CreateAsync(Script script)
    {
        script.Id = Guid.NewGuid();
        script.CreatedAt = DateTime.UtcNow;
        script.UpdatedAt = DateTime.UtcNow;

        // LogFolderName auto-compute wenn nicht gesetzt
        if (string.IsNullOrWhiteSpace(script.LogFolderName))
        {
            script.LogFolderName = SlugifyName(script.Name);
        }

        _db.Scripts.Add(script);
        await _db.SaveChangesAsync();
        return script;
    }

    public async Task<Script> UpdateAsync(Script script)
    {
        script.UpdatedAt = DateTime.UtcNow;
        // Update marks the script and its reachable graph for saving, so all columns are written.
        _db.Scripts.Update(script);
        await _db.SaveChangesAsync();
        return script;
    }

    /// <summary>
    /// Returns the tracked trigger: the added instance on insert, or the existing instance with the
    /// copied values on update.
    /// </summary>
    public async Task<TriggerDefinition> UpsertTriggerAsync(Script script, TriggerDefinition newValues)
    {
        script.UpdatedAt = DateTime.UtcNow;
        newValues.ScriptId = script.Id;

        if (script.Trigger == null)
        {
            newValues.Id = Guid.NewGuid();
            _db.Triggers.Add(newValues);
            script.Trigger = newValues;
        }
        else
        {
            // The key is copied first so that SetValues leaves the existing trigger's Id
            // unchanged.
            newValues.Id = script.Trigger.Id;
            _db.Entry(script.Trigger).CurrentValues.SetValues(newValues);
        }

        await _db.SaveChangesAsync();
        return script.Trigger;
    }

    /// <summary>Removes the script's trigger row; the script itself stays.</summary>
    public async Task DeleteTriggerAsync(Script script)
    {
        if (script.Trigger == null) return;
        _db.Triggers.Remove(script.Trigger);
        script.Trigger = null;
        await _db.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        // An unknown id does nothing.
        var script = await _db.Scripts.FindAsync(id);
        if (script != null)
        {
            _db.Scripts.Remove(script);
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Example: "  Daily Backup (v2) " becomes "daily backup (v2)", then "daily-backup-v2-", and
    /// after trimming dashes "daily-backup-v2". A name with no letters or digits gives an empty
    /// string.
    /// </summary>
    private static string SlugifyName(string name)
    {
        var slug = Regex.Replace(name.ToLowerInvariant().Trim(), @"[^a-z0-9]+", "-");
        return slug.Trim('-');
    }
}
