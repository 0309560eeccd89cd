namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Recurring or one-off schedule for one or more existing scripts.
/// </summary>
public class Schedule
{
  public Guid Id { get; set; }

  public string Name { get; set; } = null!;

  public string? Description { get; set; }

  public bool Enabled { get; set; } = true;

  /// <summary>Interval / daily / weekly / one-shot — see <see cref="ScheduleTriggerKind"/>.</summary>
  public ScheduleTriggerKind TriggerKind { get; set; } = ScheduleTriggerKind.Interval;

  /// <summary>
  /// Minutes between runs for <see cref="ScheduleTriggerKind.Interval"/> schedules.
  /// Ignored for every other <see cref="TriggerKind"/>.
  /// </summary>
  public int? IntervalMinutes { get; set; }

  /// <summary>
  /// Minutes from local midnight (0–1439) for <see cref="ScheduleTriggerKind.Daily"/> and
  /// <see cref="ScheduleTriggerKind.Weekly"/> schedules.
  /// Null when <see cref="TriggerKind"/> is interval or one-shot.
  /// </summary>
  public int? TimeOfDayMinutes { get; set; }

  /// <summary>
  /// Bitmask of the weekdays a <see cref="ScheduleTriggerKind.Weekly"/> schedule runs on (0–127): bit
  /// <c>i</c> = <c>DayOfWeek</c> <c>i</c> (Sunday = 0 … Saturday = 6). Null for the other trigger kinds.
  /// </summary>
  public int? DaysOfWeekMask { get; set; }

  /// <summary>
  /// One-shot absolute UTC instant (<see cref="ScheduleTriggerKind.Once"/> only).
  /// </summary>
  public DateTime? OnceAtUtc { get; set; }

  /// <summary>IANA or Windows zone id for <see cref="TimeOfDayMinutes"/> (daily and weekly) display/compute.</summary>
  public string TimeZoneId { get; set; } = TimeZoneInfo.Local.Id;

  /// <summary>
  /// When the scheduler should next tick this row (UTC). Null means "not yet computed".
  /// </summary>
  public DateTime? NextRunAtUtc { get; set; }

  /// <summary>
  /// Together with LastRunStatus, summarises the most recent run of this schedule without loading
  /// Runs.
  /// </summary>
  public DateTime? LastRunAtUtc { get; set; }
  public ScheduleRunStatus? LastRunStatus { get; set; }

  public DateTime CreatedAt { get; set; }
  public DateTime UpdatedAt { get; set; }

  /// <summary>
  /// Step order within Steps matters because each step's entry condition is judged against the step
  /// before it.
  /// </summary>
  public List<ScheduleStep> Steps { get; set; } = [];
  public List<ScheduleRun> Runs { get; set; } = [];
}
