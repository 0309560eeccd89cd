namespace TeldaNor.Core.Scheduling;

/// <summary>
/// Bitmask helpers for <see cref="Schedule.DaysOfWeekMask"/> (the days a weekly schedule runs on).
/// Bit <c>i</c> corresponds to <c>DayOfWeek</c> <c>i</c>: Sunday = 0 … Saturday = 6.
/// </summary>
public static class ScheduleDaysOfWeek
{
  /// <summary>
  /// Duplicate days are harmless because OR is idempotent; Monday and Friday give 2 | 32 = 34.
  /// </summary>
  public static int ToMask(params DayOfWeek[] days)
  {
    var mask = 0;
    foreach (var d in days)
    {
      mask |= 1 << (int)d;
    }

    return mask;
  }

  public static bool Includes(int mask, DayOfWeek day) => (mask & (1 << (int)day)) != 0;

  /// <summary>Human-readable day list for the weekly trigger summary.</summary>
  public static string Format(int? mask)
  {
    // Null and 0 both render as "—"; days are listed Sunday first using three-letter English
    // names, so mask 34 gives "Mon, Fri".
    if (mask is null or 0) return "—";
    var parts = System.Array.Empty<string>();
    foreach (var day in Enum.GetValues<DayOfWeek>())
    {
      if (Includes(mask.Value, day)) parts = [.. parts, day.ToString()[..3]];
    }

    // A mask that only has bits above 6 set (for example 128) matches no day and also renders as
    // "—".
    return parts.Length == 0 ? "—" : string.Join(", ", parts);
  }
}
