using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Steady.Core.Models;

/// <summary>
/// ISO 8601 helpers matching the worker/frontend conventions:
/// canonical output is <c>YYYY-MM-DDTHH:mm:ss.fffZ</c> (always UTC).
/// </summary>
public static partial class Iso
{
    /// <summary>Canonical ISO-8601 UTC format for a DateTimeOffset.</summary>
    public static string Format(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Current UTC time as canonical ISO string. Accepts an optional TimeProvider for tests.</summary>
    public static string Now(TimeProvider? clock = null)
        => Format((clock ?? TimeProvider.System).GetUtcNow());

    /// <summary>
    /// Matched before the zone check so a bare date never reaches the naive-local path; it parses
    /// as midnight UTC rather than midnight in the user's zone.
    /// </summary>
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}$")]
    private static partial Regex DateOnly();

    /// <summary>
    /// Accepts a trailing Z or an offset with or without a colon, such as +0200 or -05:30; anything
    /// without one counts as naive local time.
    /// </summary>
    [GeneratedRegex(@"(Z|[+-]\d{2}:?\d{2})$", RegexOptions.IgnoreCase)]
    private static partial Regex HasZone();

    /// <summary>
    /// Parse an ISO-8601 string (or a date-only yyyy-MM-dd) to DateTimeOffset.
    /// Date-only inputs are mapped to midnight UTC. Naive
    /// datetimes (local wall clock, no zone designator) are treated as
    /// <paramref name="zone"/>'s local time.
    /// </summary>
    public static bool TryParse(string? value, out DateTimeOffset result, TimeZoneInfo? zone = null)
    {
        result = default;
        // Null, empty and whitespace-only input all fail without attempting a parse.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (DateOnly().IsMatch(trimmed))
        {
            return DateTimeOffset.TryParseExact(
                trimmed, "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out result);
        }

        // AssumeUniversal only matters when no zone is present, so the explicit Z or offset here
        // always decides the instant.
        if (HasZone().IsMatch(trimmed))
        {
            return DateTimeOffset.TryParse(
                trimmed, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out result);
        }

        // Naive local wall time (no Z / offset). Schedule wall times are
        // local to the user. DateTime.TryParse parses "2026-05-10T09:30:00"
        // as Unspecified; FromLocalWallTime resolves it with DST handling.
        if (!DateTime.TryParse(
                trimmed, CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var wall))
        {
            return false;
        }

        // A wall time inside a spring-forward gap or a fall-back overlap resolves by the same
        // rules as FromLocalParts, so parsed and constructed times agree.
        result = JsDate.FromLocalWallTime(
            DateTime.SpecifyKind(wall, DateTimeKind.Unspecified),
            zone ?? TimeZoneInfo.Local).Instant;
        return true;
    }

    /// <summary>
    /// Returns null rather than throwing, so callers can chain a fallback with ??.
    /// </summary>
    public static DateTimeOffset? Parse(string? value, TimeZoneInfo? zone = null)
        => TryParse(value, out var result, zone) ? result : null;

    /// <summary>Returns unix epoch milliseconds, or NaN if unparseable.</summary>
    public static double Ms(string? value)
        => TryParse(value, out var result) ? result.ToUnixTimeMilliseconds() : double.NaN;
}
