/*
 * Stores global variables and per-script variables with matching upsert and delete pairs. Each
 * upsert treats an empty Id as new: it assigns an Id, sets both timestamps and inserts the row.
 * Any other Id is saved as an update that refreshes only UpdatedAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class VariableRepository
{
    private readonly PsManDbContext _db;

    public VariableRepository(PsManDbContext db)
    {
        _db = db;
    }

    public async Task<List<GlobalVariable>> GetGlobalsAsync()
    {
        return await _db.GlobalVariables.ToListAsync();
    }

    public async Task<GlobalVariable> UpsertGlobalAsync(GlobalVariable variable)
    {
        // The caller must leave Id empty for new variables; a non-empty Id that has no row is sent
        // as an update, not an insert.
        if (variable.Id == Guid.Empty)
        {
            variable.Id = Guid.NewGuid();
            variable.CreatedAt = DateTime.UtcNow;
            variable.UpdatedAt = DateTime.UtcNow;
            _db.GlobalVariables.Add(variable);
        }
        else
        {
            variable.UpdatedAt = DateTime.UtcNow;
            // Update marks every property modified, so CreatedAt is written back with whatever
            // value the caller's object holds.
            _db.GlobalVariables.Update(variable);
        }

        await _db.SaveChangesAsync();
        return variable;
    }

    public async Task DeleteGlobalAsync(Guid id)
    {
        // Deleting an id that is not found does nothing.
        var variable = await _db.GlobalVariables.FindAsync(id);
        if (variable != null)
        {
            _db.GlobalVariables.Remove(variable);
            await _db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// No ordering is applied, so the order of the returned variables is not fixed.
    /// </summary>
    public async Task<List<ScriptVariable>> GetScriptVariablesAsync(Guid scriptId)
    {
        return await _db.ScriptVariables
            .Where(v => v.ScriptId == scriptId)
            .ToListAsync();
    }

    public async Task<ScriptVariable> UpsertScriptVariableAsync(ScriptVariable variable)
    {
        if (variable.Id == Guid.Empty)
        {
            variable.Id = Guid.NewGuid();
            variable.CreatedAt = DateTime.UtcNow;
            variable.UpdatedAt = DateTime.UtcNow;
            _db.ScriptVariables.Add(variable);
        }
        else
        {
            variable.UpdatedAt = DateTime.UtcNow;
            _db.ScriptVariables.Update(variable);
        }

        await _db.SaveChangesAsync();
        return variable;
    }

    public async Task DeleteScriptVariableAsync(Guid id)
    {
        var variable = await _db.ScriptVariables.FindAsync(id);
        if (variable != null)
        {
            _db.ScriptVariables.Remove(variable);
            await _db.SaveChangesAsync();
        }
    }
}
