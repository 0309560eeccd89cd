namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Computes the next fire time for a <see cref="Schedule"/> trigger. Calendar triggers (daily/weekly)
/// are anchored to run-at time-of-day in the schedule's own time zone, not in UTC, so a “9 AM” schedule
/// stays at 9 AM local across DST boundaries.
/// </summary>
public static class SchedulePlanner
{
    /// <summary>
    /// Returns the next UTC instant this schedule should fire, or null when it can never fire again
    /// (disabled, “once” already taken, or a weekly schedule with an empty day mask).
    /// </summary>
    public static DateTime? ComputeNextRunUtc(Schedule schedule, DateTime utcNow)
    {
        if (!schedule.Enabled)
        {
            return null;
        }

        var zone = ResolveZone(schedule.TimeZoneId);
        // Calendar triggers compare against wall-clock time in the schedule's zone; interval and
        // once triggers work purely in UTC.
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc), zone);

        return schedule.TriggerKind switch
        {
            ScheduleTriggerKind.Interval => NextInterval(schedule, utcNow),
            ScheduleTriggerKind.Daily => NextDaily(schedule, localNow, zone),
            ScheduleTriggerKind.Weekly => NextWeekly(schedule, localNow, zone),
            ScheduleTriggerKind.Once => NextOnce(schedule, utcNow),
            _ => null,
        };
    }

    public static string Summarize(Schedule schedule)
        => schedule.TriggerKind switch
        {
            ScheduleTriggerKind.Interval when schedule.IntervalMinutes is > 0 and var minutes
                => minutes < 60
                    ? $"Every {minutes} min"
                    : minutes % 60 == 0
                        ? $"Every {minutes / 60} h"
                        : $"Every {minutes} min",
            ScheduleTriggerKind.Daily when schedule.TimeOfDayMinutes is { } minutes
                => $"Daily at {FormatTime(minutes)}",
            ScheduleTriggerKind.Weekly when schedule.TimeOfDayMinutes is { } minutes
                => $"{ScheduleDaysOfWeek.Format(schedule.DaysOfWeekMask)} at {FormatTime(minutes)}",
            ScheduleTriggerKind.Once when schedule.OnceAtUtc is { } at => $"Once at {at.ToLocalTime():g}",
            _ => schedule.TriggerKind.ToString(),
        };

    private static DateTime? NextInterval(Schedule schedule, DateTime utcNow)
    {
        var minutes = schedule.IntervalMinutes ?? 0;
        if (minutes < 1)
        {
            return null;
        }

        // With no previous run, the first interval run is one full interval from now, not
        // immediately.
        var anchor = schedule.LastRunAtUtc ?? utcNow;
        var next = anchor.AddMinutes(minutes);

        // Missed runs are not replayed: if the anchor plus the interval is already past, the next
        // run moves to now plus one interval. Example: last run 10:00, 15 min, now 10:40 gives
        // 10:55, not 10:15.
        if (next <= utcNow)
        {
            next = utcNow.AddMinutes(minutes);
        }

        return DateTime.SpecifyKind(next, DateTimeKind.Utc);
    }

    private static DateTime? NextDaily(Schedule schedule, DateTime localNow, TimeZoneInfo zone)
    {
        // TimeOfDayMinutes must be within 0..1439, so 1440 or more would roll into the next day
        // and is rejected.
        if (schedule.TimeOfDayMinutes is not { } timeOfDayMinutes || timeOfDayMinutes < 0 || timeOfDayMinutes >= 1440)
        {
            return null;
        }

        var candidate = localNow.Date.AddMinutes(timeOfDayMinutes);
        // A time equal to now counts as already passed, so a run firing exactly on time schedules
        // the following day.
        if (candidate <= localNow)
        {
            candidate = candidate.AddDays(1);
        }

        return ToUtc(candidate, zone);
    }

    private static DateTime? NextWeekly(Schedule schedule, DateTime localNow, TimeZoneInfo zone)
    {
        if (schedule.TimeOfDayMinutes is not { } timeOfDayMinutes || timeOfDayMinutes < 0 || timeOfDayMinutes >= 1440)
        {
            return null;
        }

        var mask = schedule.DaysOfWeekMask ?? 0;
        if (mask == 0)
        {
            return null;
        }

        // Search today plus the next 7 days so “Thursdays at 9" can still land on the upcoming Thursday
        // when today is also Thursday but the configured time has already passed.
        for (var offset = 0; offset < 8; offset++)
        {
            // Offset 7 is the same weekday next week, reached only when today's slot has passed;
            // with a non-empty mask the loop always finds a day.
            var day = localNow.Date.AddDays(offset);
            if (!ScheduleDaysOfWeek.Includes(mask, day.DayOfWeek))
            {
                continue;
            }

            var candidate = day.AddMinutes(timeOfDayMinutes);
            if (candidate <= localNow)
            {
                continue;
            }

            return ToUtc(candidate, zone);
        }

        return null;
    }

    private static DateTime? NextOnce(Schedule schedule, DateTime utcNow)
    {
        if (schedule.OnceAtUtc is not { } at)
        {
            return null;
        }

        var moment = DateTime.SpecifyKind(at, DateTimeKind.Utc);
        return moment > utcNow ? moment : null;
    }

    /// <summary>
    /// ConvertTimeToUtc needs an Unspecified kind to interpret the value in the given zone; a Local
    /// kind with a non-local zone throws. A time in the hour skipped at spring-forward does not
    /// exist there; it is read with the zone's standard offset, so 02:30 runs at 03:30.
    /// </summary>
    private static DateTime ToUtc(DateTime localUnspecified, TimeZoneInfo zone)
    {
        var unspecified = DateTime.SpecifyKind(localUnspecified, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(unspecified))
        {
            return DateTime.SpecifyKind(unspecified - zone.GetUtcOffset(unspecified), DateTimeKind.Utc);
        }

        return TimeZoneInfo.ConvertTimeToUtc(unspecified, zone);
    }

    private static TimeZoneInfo ResolveZone(string? timeZoneId)
    {
        // An unset or unknown zone id falls back to the server's local zone instead of failing the
        // computation.
        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            return TimeZoneInfo.Local;
        }

        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.Local;
        }
        catch (InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    private static string FormatTime(int minutesFromMidnight)
    {
        var hours = minutesFromMidnight / 60;
        var minutes = minutesFromMidnight % 60;
        return $"{hours:00}:{minutes:00}";
    }
}
