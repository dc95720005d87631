/*
 * Builds the Windows-service host and prepares the on-disk state before it starts. The host gets a
 * file logger, a SQLite EF Core context, scoped repositories, singleton execution, scheduling and
 * pipe services, and the Worker as its hosted service. Before the host runs, one scope creates the
 * data folder and database, fills empty script and log roots in settings with defaults, and
 * creates those folders. The same scope then adds any missing Scripts columns and the
 * WatchedLogFiles table, and purges expired run logs if settings ask for it. All of this happens
 * before RunAsync, so the Worker starts against a schema that is already up to date.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PSMan.Core.Models;
using PSMan.Data;
using PSMan.Data.Repositories;
using PSMan.Service.Alerting;
using PSMan.Service.Execution;
using PSMan.Service.Ipc;
using PSMan.Service.Scheduling;

namespace PSMan.Service;

public class Program
{
    public static async Task Main(string[] args)
    {
        // ── Host builder ──────────────────────────────────────────────────────────────

        var host = Host.CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                // Name handed to the Windows service lifetime when the process runs as a service.
                options.ServiceName = "PSMan Script Scheduler";
            })
            .ConfigureLogging((_, logging) =>
            {
                // Added next to the default providers; service.log sits in the same data root as
                // the database.
                logging.AddProvider(new PSMan.Service.Logging.FileLoggerProvider(
                    Path.Combine(PsManDataRoot, "service.log")));
            })
            .ConfigureServices((ctx, services) =>
            {
                // EF Core – SQLite
                services.AddDbContext<PsManDbContext>(options =>
                    options.UseSqlite($"Data Source={GetDbPath()}"),
                    ServiceLifetime.Scoped,
                    ServiceLifetime.Scoped);

                // Repositories
                services.AddScoped<ScriptRepository>();
                // Repositories are scoped like the DbContext, so singletons such as
                // SchedulerService and Worker reach them only through scopes they create
                // themselves.
                services.AddScoped<RunRepository>();
                services.AddScoped<VariableRepository>();
                services.AddScoped<CredentialRepository>();
                services.AddScoped<SettingsRepository>();
                services.AddScoped<AuditRepository>();
                services.AddScoped<WatchedLogFileRepository>();

                // Services
                services.AddSingleton<CredentialImpersonator>();
                services.AddSingleton<Logging.RunLogWriter>();
                services.AddSingleton<EmailAlertService>();
                services.AddSingleton<ScriptRunner>();

                // Scheduler
                services.AddSingleton<SchedulerService>();
                // Transient, so each resolution yields a new job instance; SchedulerService
                // installs a job factory built on the scope factory to create these jobs.
                services.AddTransient<ScriptJob>();

                // IPC
                services.AddSingleton<MessageDispatcher>();
                // Singleton started by the Worker with the pipe name read from settings.
                services.AddSingleton<PipeServer>();

                // Background worker
                services.AddHostedService<Worker>();
            })
            .Build();

        // Ensure database and directories exist
        Directory.CreateDirectory(PsManDataRoot);

        // Startup work gets its own scope, so this DbContext and its repositories are disposed
        // before the host begins running.
        using (var scope = host.Services.CreateScope())
        {
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<Program>>();
            var db     = scope.ServiceProvider.GetRequiredService<PsManDbContext>();

            // Create database and all tables that don't exist yet.
            // EnsureCreated() is safe to call on every startup: it only acts when the
            // database does not exist at all.
            db.Database.EnsureCreated();
            logger.LogInformation("DB EnsureCreated complete. Path: {Path}", GetDbPath());

            // Seed default settings if needed
            var settingsRepo  = scope.ServiceProvider.GetRequiredService<SettingsRepository>();
            // The settings row read here is the one the default paths are written back into.
            var settings      = await settingsRepo.GetAsync();
            // Each empty root gets its default, so the directory calls below never receive an empty
            // path.
            if (string.IsNullOrEmpty(settings.ScriptRootPath) || string.IsNullOrEmpty(settings.LogRootPath))
            {
                if (string.IsNullOrEmpty(settings.ScriptRootPath))
                    settings.ScriptRootPath = Path.Combine(PsManDataRoot, "Scripts");
                if (string.IsNullOrEmpty(settings.LogRootPath))
                    settings.LogRootPath    = Path.Combine(PsManDataRoot, "Logs");
                await settingsRepo.UpdateAsync(settings);
            }

            // CreateDirectory does nothing when the folder already exists, so it is repeated on
            // every start.
            Directory.CreateDirectory(settings.ScriptRootPath);
            Directory.CreateDirectory(settings.LogRootPath);

            // Lightweight migration: add AutoRestart and RestartDelaySeconds columns if they
            // don't exist yet (EnsureCreated no-ops on an existing database).
            var conn = db.Database.GetDbConnection();
            // The raw commands below bypass EF, which opens the connection only for its own
            // operations, so it is opened here by hand.
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            // Each entry names a table, a column and its SQL type with a default, so rows already
            // in Scripts read AutoRestart 0 and RestartDelaySeconds 30.
            var columnsToAdd = new[]
            {
                (Table: "Scripts", Column: "AutoRestart",        Type: "INTEGER DEFAULT 0"),
                (Table: "Scripts", Column: "RestartDelaySeconds", Type: "INTEGER DEFAULT 30"),
            };

            foreach (var (table, column, type) in columnsToAdd)
            {
                bool exists = false;
                using (var checkCmd = conn.CreateCommand())
                {
                    checkCmd.CommandText = $"PRAGMA table_info({table})";
                    using var reader = checkCmd.ExecuteReader();
                    // Column index 1 of each row holds the column name, and the scan stops at the
                    // first match.
                    while (reader.Read())
                        if (reader.GetString(1) == column) { exists = true; break; }
                }

                if (!exists)
                {
                    logger.LogInformation("Migration: adding column {Table}.{Col}", table, column);
                    using var alterCmd = conn.CreateCommand();
                    // In SQLite, ADD COLUMN with a DEFAULT gives every existing row that default
                    // value.
                    alterCmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type}";
                    alterCmd.ExecuteNonQuery();
                    logger.LogInformation("Migration: {Table}.{Col} added OK", table, column);
                }
                else
                {
                    logger.LogInformation("Migration: {Table}.{Col} already exists, skipping", table, column);
                }
            }

            // Migration: create WatchedLogFiles table if it doesn't exist yet
            try
            {
                // IF NOT EXISTS makes this a no-op on databases where EnsureCreated already built
                // the table, and an error here only logs a warning instead of stopping startup.
                db.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS WatchedLogFiles (
                        Id TEXT NOT NULL PRIMARY KEY,
                        ScriptId TEXT NOT NULL,
                        Label TEXT NOT NULL,
                        FilePath TEXT NOT NULL,
                        FOREIGN KEY (ScriptId) REFERENCES Scripts(Id) ON DELETE CASCADE)");
                logger.LogInformation("Migration: WatchedLogFiles table OK");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Migration: WatchedLogFiles create skipped");
            }

            // Runs before scheduling starts, so the purge does not overlap with runs started by
            // the scheduler.
            if (settings.PurgeLogsOnStartup)
            {
                var purged = await scope.ServiceProvider.GetRequiredService<PSMan.Service.Logging.RunLogWriter>().PurgeExpiredLogsAsync();
                logger.LogInformation("Purged {Count} expired run log folder(s)", purged);
            }
        }

        // Blocks until the host shuts down; the Worker's ExecuteAsync starts from here.
        await host.RunAsync();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────────

    public static string GetDbPath() => Path.Combine(PsManDataRoot, "psman.db");

    /// <summary>
    /// Resolves to a PSMan folder under the machine-wide application data folder, usually
    /// C:\ProgramData\PSMan.
    /// </summary>
    public static string PsManDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PSMan");
}
