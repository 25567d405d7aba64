using System.Text.RegularExpressions;
using Steady.Core.Models;

namespace Steady.Core.Logic;

/// <summary>
/// What is ringing, and what is about to ring: task reminders and routine
/// times. Each occurrence gets a stable key, so the caller can make sure it
/// is shown only once.
/// </summary>
public static partial class Reminders
{
    /// <summary>How far back from "now" a reminder may still ring. The lower
    /// bound is exclusive, the upper bound ("now") inclusive.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(30);

    // hh:mm, as the routine clock reads it; an unparseable time never fires.
    [GeneratedRegex(@"^([0-9]{1,2}):([0-9]{2})$")]
    private static partial Regex RoutineTime();

    /// <summary>
    /// RemindAt is part of the key, so moving a reminder to a new time gives it a fresh key and it
    /// can ring again.
    /// </summary>
    public static string TaskKey(TaskRecord task) => $"steady.task-alert.{task.Id}.{task.RemindAt}";

    /// <summary>
    /// The key is per calendar day in the given zone, so each routine rings at most once a day.
    /// Month and day are not zero-padded, and keys must keep this exact form to match the ones
    /// already shown.
    /// </summary>
    public static string RoutineKey(RoutineRecord routine, JsDate day) =>
        $"steady.routine-alert.{day.GetFullYear()}-{day.GetMonth() + 1}-{day.GetDate()}.{routine.Id}";

    /// <summary>
    /// A task reminder is active when the task has a reminder, isn't done,
    /// isn't deleted, and isn't a paused repeating task.
    /// </summary>
    public static bool TaskReminderIsActive(TaskRecord task)
        => !string.IsNullOrEmpty(task.RemindAt) && task.Status != TaskStatuses.Done && task.DeletedAt == null && !Routines.IsPaused(task);

    /// <summary>
    /// A routine's clock face, when its `time` is hh:mm —
    /// otherwise no instant follows, and nothing fires.
    /// </summary>
    public static (int Hour, int Minute)? RoutineClock(RoutineRecord routine)
    {
        // A null time matches nothing, so it counts as having no clock face. Only the shape is
        // checked here, not the hour or minute range.
        var match = RoutineTime().Match(routine.Time ?? "");
        return match.Success ? (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value)) : null;
    }

    /// <summary>
    /// What is ringing now: active task reminders inside the grace window,
    /// and for every enabled routine with a clock face its time today and
    /// yesterday, when inside the grace window — each only if not shown yet.
    /// </summary>
    public static List<Reminder> Due(
        IEnumerable<TaskRecord> tasks,
        IEnumerable<RoutineRecord> routines,
        DateTimeOffset now,
        Func<string, bool> alreadyShown,
        TimeZoneInfo? zone = null,
        TimeSpan? grace = null)
    {
        zone ??= TimeZoneInfo.Local;
        var window = grace ?? Grace;
        var nowMs = now.ToUnixTimeMilliseconds();

        // firesAt <= now < firesAt + grace
        bool InWindow(DateTimeOffset at) => at.ToUnixTimeMilliseconds() <= nowMs && at.ToUnixTimeMilliseconds() > nowMs - (long)window.TotalMilliseconds;

        var due = new List<Reminder>();
        foreach (var task in tasks)
        {
            // A reminder that can't be parsed is skipped without any error.
            if (!TaskReminderIsActive(task) || !Iso.TryParse(task.RemindAt, out var firesAt, zone) || !InWindow(firesAt)) continue;
            var key = TaskKey(task);
            if (!alreadyShown(key)) due.Add(new TaskReminder(key, firesAt, task));
        }

        foreach (var routine in routines)
        {
            if (routine.Enabled == 0) continue;
            var clock = RoutineClock(routine);
            if (clock is null) continue; // a time with no clock face never fires
            var (hour, minute) = clock.Value;

            // Yesterday's instance covers a window that crosses midnight. A 23:50 routine is still
            // due at 00:10, keyed to the day before.
            foreach (var daysBack in new[] { 0, 1 }) // today's instance, then yesterday's
            {
                // Built fresh on each pass because the setters below change the date in place.
                var date = new JsDate(now, zone);
                date.SetDate(date.GetDate() - daysBack);
                date.SetHours(hour, minute, 0, 0);
                if (!InWindow(date.Instant)) continue;
                var key = RoutineKey(routine, date);
                if (!alreadyShown(key)) due.Add(new RoutineReminder(key, date.Instant, routine));
            }
        }

        // Tasks and routines are mixed, so the list is ordered by firing instant.
        return due.OrderBy(reminder => reminder.At).ToList();
    }

    /// <summary>
    /// Everything still to come after <paramref name="from"/> up to and
    /// including <paramref name="until"/>: active task reminders, and each
    /// enabled routine at its clock face, day by day (at most 400 days).
    /// </summary>
    public static List<Reminder> Upcoming(IEnumerable<TaskRecord> tasks, IEnumerable<RoutineRecord> routines, DateTimeOffset from, DateTimeOffset until, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var due = new List<Reminder>();

        foreach (var task in tasks)
        {
            // The lower bound is exclusive and the upper inclusive, the same half-open window Due
            // uses.
            if (!TaskReminderIsActive(task) || !Iso.TryParse(task.RemindAt, out var firesAt, zone) || firesAt <= from || firesAt > until) continue;
            due.Add(new TaskReminder(TaskKey(task), firesAt, task));
        }

        foreach (var routine in routines)
        {
            if (routine.Enabled == 0) continue;
            var clock = RoutineClock(routine);
            if (clock is null) continue;
            var (hour, minute) = clock.Value;

            // Starting at midnight of the first day still considers a time earlier that day; the
            // check below drops it when it falls at or before from.
            var day = new JsDate(from, zone);
            day.SetHours(0, 0, 0, 0);
            // The 400-day cap bounds the work, so longer ranges list routines only for their first
            // 400 days.
            for (var steps = 0; steps < 400 && day.Instant <= until; steps++)
            {
                // Cloned so the day cursor stays at midnight while the firing time is set.
                var firesAt = day.Clone().SetHours(hour, minute, 0, 0);
                if (firesAt.Instant > from && firesAt.Instant <= until)
                    due.Add(new RoutineReminder(RoutineKey(routine, firesAt), firesAt.Instant, routine));
                day.SetDate(day.GetDate() + 1);
            }
        }

        return due.OrderBy(reminder => reminder.At).ToList();
    }

    /// <summary>A reminder: its once-only key and the instant it fires.</summary>
    public abstract record Reminder(string Key, DateTimeOffset At);

    /// <summary>A task reminder, carrying the task.</summary>
    public sealed record TaskReminder(string Key, DateTimeOffset At, TaskRecord Task) : Reminder(Key, At);

    /// <summary>A routine reminder, carrying the routine record.</summary>
    public sealed record RoutineReminder(string Key, DateTimeOffset At, RoutineRecord Routine) : Reminder(Key, At);
}
