using System;
using System.Linq;

namespace Steady.Core.Models;

/// <summary>
/// JS-parity date math port of scripts/rt-time.js. JS is the semantic reference:
/// millisecond precision truncated at construction, a local-time view for the
/// get*/set* accessors, and setDate performing JS month-overflow rollover.
/// The representation is a DateTimeOffset (UTC instant) — this class owns the
/// local-time and calendar semantics on top of it.
/// </summary>
public sealed class JsDate
{
    public TimeZoneInfo Zone { get; }
    public DateTimeOffset Instant { get; private set; }

    public JsDate(DateTimeOffset instant, TimeZoneInfo? zone = null)
    {
        Zone = zone ?? TimeZoneInfo.Local;
        // Every path that creates an instance through the constructor lands on a whole
        // millisecond, so GetTime and ToIsoString round-trip without loss.
        Instant = TruncateToMs(instant);
    }

    /// <summary>An independent instance with the same instant and zone (rtDate).</summary>
    public JsDate Clone() => new(Instant, Zone);

    /// <summary>
    /// Instants aligned to exact epoch milliseconds. JS arithmetic is ms-based;
    /// .NET DateTimeOffset carries 100ns ticks. Truncating at construction
    /// makes strict comparisons / ms round trips deterministic.
    /// </summary>
    private static DateTimeOffset TruncateToMs(DateTimeOffset value)
        => DateTimeOffset.FromUnixTimeMilliseconds(value.ToUnixTimeMilliseconds());

    /// <summary>
    /// Recomputed on each access, so reads always follow the current Instant and Zone after any
    /// setter runs.
    /// </summary>
    private DateTime Local => TimeZoneInfo.ConvertTime(Instant, Zone).DateTime;

    /// <summary>Epoch milliseconds (UTC-based).</summary>
    public long GetTime() => Instant.ToUnixTimeMilliseconds();

    public int GetFullYear() => Local.Year;

    /// <summary>0-based month, matching JS getMonth.</summary>
    public int GetMonth() => Local.Month - 1;

    public int GetDate() => Local.Day;

    /// <summary>0=Sunday .. 6=Saturday, matching JS getDay.</summary>
    public int GetDay() => (int)Local.DayOfWeek;

    public int GetHours() => Local.Hour;

    public int GetMinutes() => Local.Minute;

    /// <summary>UTC day of week, 0=Sunday .. 6=Saturday.</summary>
    public int GetUtcDay() => (int)Instant.UtcDateTime.DayOfWeek;

    /// <summary>UTC day of month (1-31), matching JS getUTCDate.</summary>
    public int GetUtcDate() => Instant.UtcDateTime.Day;

    /// <summary>
    /// Set the local-time day of month, preserving the local H:M:S and ms.
    /// Rolls over like JS setDate (day may be out of 1-31 range; the excess
    /// spills into following months).
    /// </summary>
    public JsDate SetDate(int day)
    {
        var d = Local;
        // Passing the current local time parts back in keeps the time of day, and FromLocalParts
        // carries an out-of-range day into later or earlier months, e.g. day 32 in January gives
        // February 1.
        Instant = FromLocalParts(d.Year, d.Month - 1, day, d.Hour, d.Minute, d.Second, d.Millisecond, Zone).Instant;
        return this;
    }

    /// <summary>
    /// Counts calendar days in local time, so across a DST change the elapsed time can be 23 or 25
    /// hours while the wall clock time stays the same.
    /// </summary>
    public JsDate AddDays(int days) => SetDate(GetDate() + days);
    public JsDate SetHours(int hours, int minutes = 0, int seconds = 0, int ms = 0)
    {
        var d = Local;
        // Out-of-range hours carry into the day the same way, so SetHours(24) gives midnight of
        // the next local day.
        Instant = FromLocalParts(d.Year, d.Month - 1, d.Day, hours, minutes, seconds, ms, Zone).Instant;
        return this;
    }

    /// <summary>
    /// Set the UTC day of month (pure UTC arithmetic), matching JS setUTCDate.
    /// </summary>
    public JsDate SetUtcDate(int day)
    {
        var utc = Instant.UtcDateTime;
        // Starting from day 1 and adding day - 1 lets zero or negative days roll back into the
        // previous month, e.g. day 0 gives its last day.
        var baseUtc = new DateTime(utc.Year, utc.Month, 1, utc.Hour, utc.Minute, utc.Second, utc.Millisecond, DateTimeKind.Utc);
        Instant = new DateTimeOffset(baseUtc.AddDays(day - 1));
        return this;
    }

    public JsDate AddMilliseconds(double ms)
    {
        // Unlike the constructor, this does not truncate, so a fractional ms argument can leave
        // sub-millisecond ticks on Instant.
        Instant = Instant.AddMilliseconds(ms);
        return this;
    }

    public void SetTime(long epochMs) => Instant = DateTimeOffset.FromUnixTimeMilliseconds(epochMs);

    /// <summary>Canonical JS toISOString: 3-digit ms, Z suffix.</summary>
    public string ToIsoString() => Iso.Format(Instant);

    /// <summary>
    /// JS new Date(year, month0, day, h, m, s, ms): local wall-clock
    /// construction with native month/day overflow (e.g. month 12 → January
    /// next year, day 0 → last day of previous month). AddDays/AddHours/
    /// AddMinutes/AddSeconds/AddMilliseconds carry the overflow the same way JS does.
    /// </summary>
    public static JsDate FromLocalParts(int year, int month0, int day, int hours = 0, int minutes = 0, int seconds = 0, int ms = 0, TimeZoneInfo? zone = null)
    {
        // Floor rather than integer division so negative months carry downward, e.g. month0 -1
        // gives carry -1 and month 11, which is December of the previous year.
        var carry = (int)Math.Floor(month0 / 12.0);
        var month = month0 - carry * 12;
        var wall = new DateTime(year + carry, month + 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        // Each unit is added in sequence to the first of the month, so any overflow in day, hour,
        // minute, second or ms rolls into larger units before the zone is applied.
        wall = wall.AddDays(day - 1);
        wall = wall.AddHours(hours);
        wall = wall.AddMinutes(minutes);
        wall = wall.AddSeconds(seconds);
        wall = wall.AddMilliseconds(ms);
        return FromLocalWallTime(wall, zone ?? TimeZoneInfo.Local);
    }

    /// <summary>
    /// Map a naive local wall time to an instant in <paramref name="zone"/>,
    /// handling DST like JS: nonexistent times (spring-forward gap) shift
    /// forward by the gap; ambiguous times (fall-back) pick the occurrence
    /// with the larger UTC offset (the earlier instant).
    /// </summary>
    public static JsDate FromLocalWallTime(DateTime wall, TimeZoneInfo zone)
    {
        wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
        if (zone.IsInvalidTime(wall))
        {
            // JS: the wall time does not exist (spring forward) — shift forward by the gap.
            var offset = zone.GetUtcOffset(wall.AddHours(-3));
            return new JsDate(new DateTimeOffset(wall, offset).ToUniversalTime(), zone);
        }

        TimeSpan chosen;
        if (zone.IsAmbiguousTime(wall))
        {
            // JS: ambiguous (fall back) — pick the larger offset, i.e. the earlier occurrence.
            chosen = zone.GetAmbiguousTimeOffsets(wall).Max();
        }
        else
        {
            chosen = zone.GetUtcOffset(wall);
        }
        return new JsDate(new DateTimeOffset(wall, chosen), zone);
    }

    /// <summary>Parse a value, throwing FormatException when it is no date.</summary>
    public static JsDate Parse(string? value, TimeZoneInfo? zone = null)
    {
        if (!Iso.TryParse(value, out var instant, zone))
        {
            // The message includes the rejected text, and a null value shows as empty.
            throw new FormatException($"Not a date: {value}");
        }

        return new JsDate(instant, zone);
    }
}
