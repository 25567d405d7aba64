/*
 * Turns a named range into a start/end pair of local-midnight instants, then labels it, splits it
 * into buckets or tests timestamps against it. Bounds is the core: Buckets and InRange both call
 * it with the same zone. Any unrecognised range name falls to the three-month case in every
 * switch.
 */
using System.Globalization;
using Steady.Core.Models;

namespace Steady.Core.Logic;

/// <summary>Local-calendar date ranges bucketed by local day.</summary>
public static class Overview
{
    public const string Range7d = "7d";
    public const string RangeMonth = "month";
    public const string RangeLastMonth = "lastMonth";
    public const string Range3m = "3m";
    public static readonly string[] Ranges = [Range7d, RangeMonth, RangeLastMonth, Range3m];

    public sealed record Bucket(string Key, string Label, DateTimeOffset Start, DateTimeOffset End);

    public static (DateTimeOffset Start, DateTimeOffset End) Bounds(string range, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // Local midnight of today; each range ends at Add(1), tomorrow's midnight, so today is
        // included and End is exclusive.
        var today = new JsDate(now, zone).SetHours(0, 0, 0, 0);
        JsDate Add(int days) => today.Clone().SetDate(today.GetDate() + days);
        JsDate Month(int offset) => JsDate.FromLocalParts(
            today.GetFullYear(), today.GetMonth() + offset, 1, 0, 0, 0, 0, today.Zone);
        return range switch
        {
            Range7d => (Add(-6).Instant, Add(1).Instant),
            RangeMonth => (Month(0).Instant, Add(1).Instant),
            RangeLastMonth => (Month(-1).Instant, Month(0).Instant),
            _ => (Month(-2).Instant, Add(1).Instant),
        };
    }

    public static string Label(string range) => range switch
    {
        Range7d => "LAST SEVEN DAYS",
        RangeMonth => "THIS MONTH",
        RangeLastMonth => "LAST MONTH",
        _ => "LAST THREE MONTHS",
    };

    public static string Description(string range) => range switch
    {
        Range7d => "The last seven days",
        RangeMonth => "Since the start of this month",
        RangeLastMonth => "The previous calendar month",
        _ => "The last three calendar months",
    };

    public static List<Bucket> Buckets(string range, DateTimeOffset now, CultureInfo culture, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var (start, end) = Bounds(range, now, zone);
        // Rounding to the nearest day absorbs DST days, so a 167-hour or a 169-hour week still
        // counts as 7 days. At least one bucket always exists.
        var days = Math.Max(1, (int)Math.Round((end - start).TotalMilliseconds / 86_400_000.0));
        var weekly = range == Range3m;
        // Only the exact "3m" name gets weekly buckets, rounded up, so 92 days gives 14 buckets
        // and the last one can run past End.
        var count = weekly ? (int)Math.Ceiling(days / 7.0) : days;
        var first = new JsDate(start, zone);
        var buckets = new List<Bucket>(count);

        for (var index = 0; index < count; index++)
        {
            // Stepping by calendar day from the first bucket, not by fixed hours, keeps every
            // bucket start on local midnight across DST changes.
            var bucketStart = first.Clone().SetDate(first.GetDate() + (weekly ? index * 7 : index));
            var bucketEnd = bucketStart.Clone().SetDate(bucketStart.GetDate() + (weekly ? 7 : 1));
            var local = TimeZoneInfo.ConvertTime(bucketStart.Instant, zone).DateTime;
            var weekday = culture.DateTimeFormat.GetAbbreviatedDayName(local.DayOfWeek);
            // Seven-day buckets get a weekday name cut to two characters; other ranges use the
            // culture's "MMM d".
            var labelText = range == Range7d
                ? (weekday.Length > 2 ? weekday[..2] : weekday)
                : local.ToString("MMM d", culture);
            buckets.Add(new Bucket(bucketStart.ToIsoString(), labelText, bucketStart.Instant, bucketEnd.Instant));
        }

        return buckets;
    }

    public static bool InRange(string? value, string range, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        if (value is null || !Iso.TryParse(value, out var parsed))
        {
            return false;
        }

        var (start, end) = Bounds(range, now, zone);
        // The interval is half-open, so a timestamp equal to End is outside; null or unparsable
        // values return false above.
        return parsed >= start && parsed < end;
    }
}
