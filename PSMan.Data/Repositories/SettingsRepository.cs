/*
 * Keeps a single application settings row. GetAsync returns the first row and on first use adds
 * and saves a default AppSettings. UpdateAsync writes every column of the object it is given.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Models;

namespace PSMan.Data.Repositories;

public class SettingsRepository
{
    private readonly PsManDbContext _db;

    public SettingsRepository(PsManDbContext db)
    {
        _db = db;
    }

    public async Task<AppSettings> GetAsync()
    {
        var settings = await _db.AppSettings.FirstOrDefaultAsync();
        if (settings == null)
        {
            // Erstelle Default-Einstellungen falls nicht vorhanden
            settings = new AppSettings();
            _db.AppSettings.Add(settings);
            await _db.SaveChangesAsync();
        }
        return settings;
    }

    public async Task<AppSettings> UpdateAsync(AppSettings settings)
    {
        _db.AppSettings.Update(settings);
        await _db.SaveChangesAsync();
        return settings;
    }
}
