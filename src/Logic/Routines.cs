using System.Text.RegularExpressions;
using Steady.Core.Models;

namespace Steady.Core.Logic;

/// <summary>
/// Routines and repeating tasks: stepping a repeating task to its next
/// occurrence, pausing, resuming and skipping, validating routine drafts,
/// and reading completion history by UTC day keys ("yyyy-MM-dd").
/// </summary>
public static partial class Routines
{
    /// <summary>A date's one step along a recurring rule: weekly steps a
    /// week, weekdays/weekends skip their gaps, anything else steps a day.
    /// The walk is in UTC; an unparseable or missing value starts from
    /// <paramref name="fallback"/>.</summary>
    public static string? AdvanceRecurringDate(string? value, string? repeatRule, DateTimeOffset fallback)
    {
        // A null or unparseable value starts from the fallback instead.
        var date = value is not null && Iso.TryParse(value, out var parsed) ? new JsDate(parsed, TimeZoneInfo.Utc) : new JsDate(fallback, TimeZoneInfo.Utc);
        // Any rule other than weekly, weekdays or weekends steps a single day.
        if (repeatRule == RepeatRules.Weekly) date.SetUtcDate(date.GetUtcDate() + 7);
        else do { date.SetUtcDate(date.GetUtcDate() + 1); } while (repeatRule == RepeatRules.Weekdays && (date.GetUtcDay() == 0 || date.GetUtcDay() == 6) || repeatRule == RepeatRules.Weekends && date.GetUtcDay() != 0 && date.GetUtcDay() != 6);
        return date.ToIsoString();
    }

    /// <summary> Whether this is a recurring task at all. </summary>
    public static bool IsRepeating(TaskRecord task) => task.IsRepeating;

    /// <summary> Whether a repeating task is paused (set to someday). </summary>
    public static bool IsPaused(TaskRecord task) => task.IsRepeating && task.Status == TaskStatuses.Someday;

    /// <summary>Ordinal string compare of the occurrence's day against the repeat end, which is
    /// inclusive; no end (null or empty) never caps.</summary>
    private static bool BeyondWindow(TaskRecord task, string? iso) =>
        !string.IsNullOrEmpty(task.RepeatEndAt) && string.CompareOrdinal(iso?[..Math.Min(10, iso.Length)], task.RepeatEndAt) > 0;

    /// <summary>
    /// The next occurrence after a moment: starts at the task's due date, its
    /// reminder, or the moment itself, steps on until it lands after
    /// <paramref name="now"/> (at most 800 steps), null once it lands past
    /// the repeat end.
    /// </summary>
    public static string? NextOccurrenceAfter(TaskRecord task, DateTimeOffset now)
    {
        if (!task.IsRepeating) return null;
        // The due date wins over the reminder when both exist.
        var current = task.DueAt ?? task.RemindAt ?? Iso.Format(now);
        // After 800 steps the value is returned as it stands, even when it is not yet after now.
        for (var steps = 0; steps < 800 && Iso.Ms(current) <= now.ToUnixTimeMilliseconds(); steps++)
            current = AdvanceRecurringDate(current, task.RepeatRule, now);
        return BeyondWindow(task, current) ? null : current;
    }

    // shift both dates by the same amount the due one travels, so the gap
    // between them is kept
    private static (string? DueAt, string? RemindAt) MoveTo(TaskRecord task, string iso)
    {
        // Example: due 09:00 with a reminder at 08:30, moved to 09:00 the next day, gives a 24h
        // shift, so the reminder lands at 08:30 the next day.
        var previous = task.DueAt ?? task.RemindAt;
        // No previous date means neither date exists, so only the due date is set.
        if (previous is null) return (iso, task.RemindAt is not null ? iso : null);
        var shift = Iso.Ms(iso) - Iso.Ms(previous);
        static string? Shifted(string? value, double shift) => value is null ? null : Iso.Format(DateTimeOffset.FromUnixTimeMilliseconds((long)(Iso.Ms(value) + shift)));
        return (Shifted(task.DueAt, shift), Shifted(task.RemindAt, shift));
    }

    /// <summary>
    /// Pause: sets the task aside as someday and unpins it.
    /// </summary>
    public static TaskRecord Pause(TaskRecord task, DateTimeOffset now) =>
        task with { Status = TaskStatuses.Someday, PinnedAt = null, UpdatedAt = Iso.Format(now) };

    /// <summary>
    /// Resume a paused routine at its next occurrence, scheduled again;
    /// null when there is no next occurrence inside the repeat window.
    /// </summary>
    public static TaskRecord? Resume(TaskRecord task, DateTimeOffset now)
    {
        var due = NextOccurrenceAfter(task, now);
        // The task is left untouched; the caller decides what happens when nothing remains in the
        // window.
        if (due is null) return null;
        var (dueAt, remindAt) = MoveTo(task, due);
        return task with { DueAt = dueAt, RemindAt = remindAt, Status = TaskStatuses.Scheduled, UpdatedAt = Iso.Format(now) };
    }

    /// <summary>
    /// Skip this occurrence: advances a repeating task at least one step and
    /// on until after <paramref name="now"/>. Null for a task that doesn't
    /// repeat, or when the next occurrence lies past the repeat end. Paused
    /// tasks stay paused.
    /// </summary>
    public static TaskRecord? SkipOccurrence(TaskRecord task, DateTimeOffset now)
    {
        if (!task.IsRepeating) return null;
        // This first step is unconditional, so skipping always moves at least one occurrence, even
        // when the current one lies in the future.
        var next = AdvanceRecurringDate(task.DueAt ?? task.RemindAt ?? Iso.Format(now), task.RepeatRule, now);
        for (var steps = 0; steps < 800 && Iso.Ms(next) <= now.ToUnixTimeMilliseconds(); steps++)
            next = AdvanceRecurringDate(next, task.RepeatRule, now);
        if (BeyondWindow(task, next)) return null; // past the window: no step, the caller decides
        var (dueAt, remindAt) = MoveTo(task, next);
        // A paused task keeps its someday status while its dates move on.
        return task with { DueAt = dueAt, RemindAt = remindAt, Status = task.Status == TaskStatuses.Someday ? TaskStatuses.Someday : TaskStatuses.Scheduled, UpdatedAt = Iso.Format(now) };
    }

    // "H:mm" or "HH:mm"; the range 00:00-23:59 is checked in IsValidTime
    [GeneratedRegex(@"^([0-9]{1,2}):([0-9]{2})$")]
    private static partial Regex TimePattern();

    /// <summary>
    /// Whether a routine's `time` is a valid hh:mm.
    /// </summary>
    public static bool IsValidTime(string value)
    {
        // Trimmed so surrounding spaces still count as a valid time, matching the trim in
        // FromDraft.
        var match = TimePattern().Match(value.Trim());
        return match.Success && int.Parse(match.Groups[1].Value) < 24 && int.Parse(match.Groups[2].Value) < 60;
    }

    /// <summary>Line breaks of any CR/CRLF/LF mix, for the multi-line steps
    /// box.</summary>
    [GeneratedRegex(@"\r\n|\r|\n")]
    private static partial Regex LineBreak();

    /// <summary>A leading bullet (-/•/*) or number marker on a step.</summary>
    [GeneratedRegex(@"^\s*(?:[-•*]|[0-9]+[.)])\s*")]
    private static partial Regex Bullet();

    /// <summary>
    /// What is wrong with a draft: "name" for a blank name, "time" for an
    /// invalid time, null when it can be saved. A draft without steps is fine.
    /// </summary>
    public static string? Problem(Draft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.Name)) return "name";
        if (!IsValidTime(draft.Time)) return "time";
        return null;
    }

    /// <summary>
    /// One step per line, each trimmed and bullet-stripped, empties dropped;
    /// single-line text is split on its · separator.
    /// </summary>
    public static List<string> Steps(string? detail)
    {
        var raw = detail ?? "";
        // Text with no line break is split on " · ", the single-line separator with its spaces.
        var entries = LineBreak().IsMatch(raw) ? LineBreak().Split(raw) : raw.Split(" · ");
        return entries
            .Select(line => Bullet().Replace(line, "").Trim())
            .Where(line => line.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Builds the record from a draft. Editing keeps the id, enabled flag,
    /// creation time, completion history and extra data of the record before;
    /// the area is taken from the draft as it is.
    /// </summary>
    public static RoutineRecord FromDraft(Draft draft, RoutineRecord? before, string id, DateTimeOffset now)
    {
        // int.Parse only holds once Problem has returned null. A time of "7:05" is saved padded as
        // "07:05".
        var parts = draft.Time.Trim().Split(':').Select(int.Parse).ToArray();
        var stamp = Iso.Format(now);
        // Steps are joined with "\n" so Steps can split them back the same way.
        var detail = string.Join("\n", Steps(draft.Steps));
        var name = draft.Name.Trim();
        return new RoutineRecord
        {
            Id = before?.Id ?? id,
            Name = name.Length > 160 ? name[..160] : name,
            Detail = detail.Length > 500 ? detail[..500] : detail,
            Time = $"{parts[0]:00}:{parts[1]:00}",
            Area = draft.Area,
            Enabled = before?.Enabled ?? 1,
            CreatedAt = before?.CreatedAt ?? stamp,
            UpdatedAt = stamp,
            CompletionHistory = before?.CompletionHistory ?? [],
            Extra = before?.Extra,
        };
    }

    /// <summary> How many of the last <paramref name="days"/> UTC days hold a mark. </summary>
    public static int DoneInLastDays(IReadOnlyCollection<string>? history, int days, DateTimeOffset today)
    {
        // A null or empty history counts zero.
        if (history is null || history.Count == 0) return 0;
        // A set, so a day marked twice counts once.
        var set = history.ToHashSet(StringComparer.Ordinal);
        var count = 0;
        // Offset 0 is today. A days value of zero or less counts nothing.
        for (var offset = 0; offset < days; offset++)
            if (set.Contains(today.AddDays(-offset).UtcDateTime.ToString("yyyy-MM-dd"))) count++;
        return count;
    }

    /// <summary>
    /// Whether the routine's completion history holds today's UTC day key.
    /// </summary>
    public static bool DoneToday(RoutineRecord routine, DateTimeOffset now) =>
        routine.CompletionHistory.Contains(now.UtcDateTime.ToString("yyyy-MM-dd"));

    /// <summary>The routine editor's form: name, steps (the multi-line box,
    /// bullets kept until saved), time and area.</summary>
    public sealed record Draft(string Name, string Steps, string Time, string Area);
}
