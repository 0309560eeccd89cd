/*
 * Maps the catalog, script, runtime, credential, preference and scheduling entities to Entity
 * Framework Core tables. The DbSet properties expose each table, while OnModelCreating, which EF
 * Core runs when it builds the model, adds string primary keys, names that must be unique within a
 * parent, and restrict or cascade delete rules. Team, Library, Notebook and Script form a chain
 * whose parents can't be deleted while they still have children. Script tags are stored as one
 * comma-joined string, so ["etl","nightly"] becomes "etl,nightly", and empty entries are dropped
 * on read. A sequence-based comparer makes in-place edits to the list count as changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldaNor.Core.Catalog;
using TeldaNor.Core.Credentials;
using TeldaNor.Core.Preferences;
using TeldaNor.Core.Runtimes;
using TeldaNor.Core.Scheduling;
using TeldaNor.Core.Scripts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace TeldaNor.Data;

public class TeldaNorDbContext(DbContextOptions<TeldaNorDbContext> options) : DbContext(options)
{
    public DbSet<Script> Scripts { get; set; }
    public DbSet<ScriptRun> ScriptRuns { get; set; }
    public DbSet<ScriptParameterSet> ScriptParameterSets { get; set; }
    public DbSet<Runtime> Runtimes { get; set; }
    public DbSet<DockerBaseImageOverride> DockerBaseImageOverrides { get; set; }
    public DbSet<DockerImageDecoration> DockerImageDecorations { get; set; }
    public DbSet<CloudCredential> CloudCredentials { get; set; }
    public DbSet<AppSetting> AppSettings { get; set; }
    public DbSet<ScriptVersion> ScriptVersions { get; set; }
    public DbSet<Team> Teams { get; set; }
    public DbSet<Library> Libraries { get; set; }
    public DbSet<Notebook> Notebooks { get; set; }
    public DbSet<Schedule> Schedules { get; set; }
    public DbSet<ScheduleStep> ScheduleSteps { get; set; }
    public DbSet<ScheduleRun> ScheduleRuns { get; set; }
    public DbSet<ScheduleStepRun> ScheduleStepRuns { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Team names are unique across the whole table.
        modelBuilder.Entity<Team>()
            .HasIndex(team => team.Name)
            .IsUnique();

        // Restrict makes deleting a Team that still has Libraries fail instead of removing them.
        modelBuilder.Entity<Team>()
            .HasMany(team => team.Libraries)
            .WithOne(library => library.Team)
            .HasForeignKey(library => library.TeamId)
            .OnDelete(DeleteBehavior.Restrict);

        // Library names need only be unique within one team, so two teams may each have a library
        // with the same name; notebooks follow the same rule per library.
        modelBuilder.Entity<Library>()
            .HasIndex(library => new { library.TeamId, library.Name })
            .IsUnique();

        modelBuilder.Entity<Library>()
            .HasMany(library => library.Notebooks)
            .WithOne(notebook => notebook.Library)
            .HasForeignKey(notebook => notebook.LibraryId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<Notebook>()
            .HasIndex(notebook => new { notebook.LibraryId, notebook.Name })
            .IsUnique();

        // These three entities use their own string value (image, key) as the primary key, so a
        // second row with the same value is rejected.
        modelBuilder.Entity<DockerBaseImageOverride>()
            .HasKey(imageOverride => imageOverride.Image);

        modelBuilder.Entity<DockerImageDecoration>()
            .HasKey(decoration => decoration.Image);

        modelBuilder.Entity<AppSetting>()
            .HasKey(setting => setting.Key);

        modelBuilder.Entity<CloudCredential>()
            .HasIndex(credential => credential.Name)
            .IsUnique();

        modelBuilder.Entity<Script>()
            .HasOne(script => script.Notebook)
            .WithMany(notebook => notebook.Scripts)
            .HasForeignKey(script => script.NotebookId)
            .OnDelete(DeleteBehavior.Restrict);

        // Head version is optional, so don't generate a
        // required-value mismatch between Script.CurrentVersionId and the FK.
        modelBuilder.Entity<Script>()
            .HasOne(s => s.CurrentVersion)
            .WithMany()
            .HasForeignKey(s => s.CurrentVersionId)
            .OnDelete(DeleteBehavior.Restrict)
            .IsRequired(false);

        // No OnDelete is set here, so EF Core's convention for the ScriptId foreign key decides
        // what happens to runs when a script is deleted.
        modelBuilder.Entity<Script>()
            .HasMany(s => s.Runs)
            .WithOne(r => r.Script)
            .HasForeignKey(r => r.ScriptId);

        // Parameter sets are deleted along with their script, and the (ScriptId, Name) index below
        // keeps set names unique per script.
        modelBuilder.Entity<Script>()
            .HasMany(script => script.ParameterSets)
            .WithOne(set => set.Script)
            .HasForeignKey(set => set.ScriptId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<ScriptParameterSet>()
            .HasIndex(set => new { set.ScriptId, set.Name })
            .IsUnique();

        // Values is left out of the model, so it has no column and EF Core neither saves nor loads
        // it.
        modelBuilder.Entity<ScriptParameterSet>()
            .Ignore(set => set.Values);

        // Deleting a ScriptVersion keeps its runs but sets their ScriptVersionId to null.
        modelBuilder.Entity<ScriptRun>()
            .HasOne(run => run.ScriptVersion)
            .WithMany()
            .HasForeignKey(run => run.ScriptVersionId)
            .OnDelete(DeleteBehavior.SetNull)
            .IsRequired(false);

        // Store Tags as a comma-separated string
        modelBuilder.Entity<Script>()
            .Property(s => s.Tags)
            .HasConversion(
                v => string.Join(',', v),
                v => v.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList())
            .Metadata.SetValueComparer(new ValueComparer<List<string>>(
                (c1, c2) => c1 != null && c2 != null && c1.SequenceEqual(c2),
                c => c.Aggregate(0, (a, v) => HashCode.Combine(a, v.GetHashCode())),
                c => c.ToList()));

        // Separate non-unique indexes on Enabled and NextRunAtUtc speed up queries that filter or
        // sort on either column.
        modelBuilder.Entity<Schedule>()
            .HasIndex(schedule => schedule.Enabled);

        modelBuilder.Entity<Schedule>()
            .HasIndex(schedule => schedule.NextRunAtUtc);

        // Deleting a Schedule deletes its steps and runs, and each deleted run takes its step runs
        // with it, so one schedule delete clears the whole tree.
        modelBuilder.Entity<Schedule>()
            .HasMany(schedule => schedule.Steps)
            .WithOne(step => step.Schedule)
            .HasForeignKey(step => step.ScheduleId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Schedule>()
            .HasMany(schedule => schedule.Runs)
            .WithOne(run => run.Schedule)
            .HasForeignKey(run => run.ScheduleId)
            .OnDelete(DeleteBehavior.Cascade);

        // Within one schedule each Order value may belong to only one step, so two steps both at
        // Order 1 fail on save.
        modelBuilder.Entity<ScheduleStep>()
            .HasIndex(step => new { step.ScheduleId, step.Order })
            .IsUnique();

        modelBuilder.Entity<ScheduleRun>()
            .HasMany(run => run.StepRuns)
            .WithOne(stepRun => stepRun.ScheduleRun)
            .HasForeignKey(stepRun => stepRun.ScheduleRunId)
            .OnDelete(DeleteBehavior.Cascade);

        // This non-unique index orders each schedule's runs by start time.
        modelBuilder.Entity<ScheduleRun>()
            .HasIndex(run => new { run.ScheduleId, run.StartedAt });
    }
}
