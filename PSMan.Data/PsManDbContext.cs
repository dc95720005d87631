/*
 * Maps the PSMan entities onto an Entity Framework Core model and sets how deletes spread between
 * them. A Script owns its trigger, variables, runs and watched log files, and each run owns its
 * log streams, so deleting a script removes that whole tree by cascade. Credential profiles are
 * shared between scripts, so deleting one only clears the link on the scripts that used it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using PSMan.Core.Models;

namespace PSMan.Data;

public class PsManDbContext : DbContext
{
    /// <summary>
    /// The options come from the caller, so the provider and connection are chosen where the
    /// context is registered.
    /// </summary>
    public PsManDbContext(DbContextOptions<PsManDbContext> options) : base(options) { }

    public DbSet<Script> Scripts => Set<Script>();
    public DbSet<TriggerDefinition> Triggers => Set<TriggerDefinition>();
    public DbSet<CredentialProfile> CredentialProfiles => Set<CredentialProfile>();
    public DbSet<ScriptRun> ScriptRuns => Set<ScriptRun>();
    public DbSet<RunLogStream> RunLogStreams => Set<RunLogStream>();
    public DbSet<GlobalVariable> GlobalVariables => Set<GlobalVariable>();
    public DbSet<ScriptVariable> ScriptVariables => Set<ScriptVariable>();
    public DbSet<AppSettings> AppSettings => Set<AppSettings>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<WatchedLogFile> WatchedLogFiles => Set<WatchedLogFile>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Script>(e =>
        {
            e.HasKey(x => x.Id);
            // One-to-one with the foreign key on TriggerDefinition.ScriptId, so a script has at
            // most one trigger, and that trigger is deleted with the script.
            e.HasOne(x => x.Trigger)
             .WithOne(x => x.Script)
             .HasForeignKey<TriggerDefinition>(x => x.ScriptId)
             .OnDelete(DeleteBehavior.Cascade);
            // SetNull keeps scripts when their credential profile is deleted and clears their
            // CredentialProfileId instead.
            e.HasOne(x => x.CredentialProfile)
             .WithMany(x => x.Scripts)
             .HasForeignKey(x => x.CredentialProfileId)
             .OnDelete(DeleteBehavior.SetNull);
            e.HasMany(x => x.Variables)
             .WithOne(x => x.Script)
             .HasForeignKey(x => x.ScriptId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Runs)
             .WithOne(x => x.Script)
             .HasForeignKey(x => x.ScriptId)
             .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ScriptRun>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasMany(x => x.LogStreams)
             .WithOne(x => x.ScriptRun)
             .HasForeignKey(x => x.ScriptRunId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.ScriptId);
            e.HasIndex(x => x.StartedAt);
            e.HasIndex(x => x.Status);
        });

        modelBuilder.Entity<TriggerDefinition>(e =>
        {
            e.HasKey(x => x.Id);
            // A nullable TimeSpan is stored as a nullable tick count. For example, 01:30 becomes
            // 54,000,000,000, and null stays null in both directions.
            e.Property(x => x.StartTimeOfDay)
             .HasConversion(v => v.HasValue ? (long?)v.Value.Ticks : null,
                            v => v.HasValue ? (TimeSpan?)TimeSpan.FromTicks(v.Value) : null);
            e.Property(x => x.EndTimeOfDay)
             .HasConversion(v => v.HasValue ? (long?)v.Value.Ticks : null,
                            v => v.HasValue ? (TimeSpan?)TimeSpan.FromTicks(v.Value) : null);
        });

        modelBuilder.Entity<AppSettings>(e =>
        {
            e.HasKey(x => x.Id);
        });

        modelBuilder.Entity<AuditEvent>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.OccurredAt);
            e.HasIndex(x => x.EntityId);
        });

        modelBuilder.Entity<GlobalVariable>(e =>
        {
            e.HasKey(x => x.Id);
            e.HasIndex(x => x.Name).IsUnique();
        });

        modelBuilder.Entity<WatchedLogFile>(e =>
        {
            e.HasKey(x => x.Id);
            // WithMany() with no argument gives Script no collection of watched files, but the
            // files are still deleted when their script is.
            e.HasOne(x => x.Script)
             .WithMany()
             .HasForeignKey(x => x.ScriptId)
             .OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => x.ScriptId);
        });

        modelBuilder.Entity<ScriptVariable>(e =>
        {
            e.HasKey(x => x.Id);
            // The same variable name can appear in different scripts, but only once within one
            // script. A duplicate fails on save.
            e.HasIndex(x => new { x.ScriptId, x.Name }).IsUnique();
        });
    }
}
