using Steady.Core.Models;

namespace Steady.Core.Logic;

/// <summary>Daily focus, the recommendation, the upcoming list, and the timeline — derived, not clever.</summary>
/// <remarks>Direct port of <c>planning.js</c>.</remarks>
public static class Planning
{
    /// <summary>"Quick win" is a small task — one block (AGENTS.md glossary).</summary>
    public const int QuickTaskMinutes = 25;

    /// <summary>All tasks on the board (everything but done and trashed).</summary>
    public static List<TaskRecord> OpenTasks(SteadyState state) => state.Tasks
        .Where(t => t.Status != TaskStatuses.Done && t.DeletedAt == null)
        .ToList();

    public static List<TaskRecord> Waiting(IEnumerable<TaskRecord> open) =>
        open.Where(t => t.Status == TaskStatuses.Waiting).ToList();

    /// <summary>
    /// Critical tasks: urgent priority OR due within a day. The UI flags them and
    /// sorts them first.
    /// </summary>
    private static bool Critical(TaskRecord task, long nowMs) =>
        task.Priority == TaskPriorities.Urgent ||
        (task.DueAt is not null && Iso.Ms(task.DueAt) - nowMs <= 86_400_000L);

    /// <summary>
    /// The one-question recommendation: from next and scheduled work, plus urgent
    /// inbox items (waiting isn't yours to do; someday isn't now). Falls back to
    /// the inbox only when nothing qualifies.
    /// </summary>
    public static TaskRecord? Recommended(IReadOnlyList<TaskRecord> open, IReadOnlyList<TaskRecord> inbox, DateTimeOffset now)
    {
        long nowMs = now.ToUnixTimeMilliseconds();
        var candidates = open.Where(t =>
            t.Status is TaskStatuses.Next or TaskStatuses.Scheduled ||
            (t.Status == TaskStatuses.Inbox && t.Priority == TaskPriorities.Urgent)).ToList();

        // Lower compares first. Critical tasks lead, then higher weight, then quick tasks, then
        // earliest deadline, and a task with a deadline beats one without; remaining ties keep
        // input order.
        TaskRecord? best = StableSort(candidates, (a, b) =>
        {
            bool ca = Critical(a, nowMs), cb = Critical(b, nowMs);
            if (ca != cb) return cb.CompareTo(ca);
            int pri = TaskPriorities.Weight(b.Priority) - TaskPriorities.Weight(a.Priority);
            if (pri != 0) return pri;
            // A quick task wins the tie over a longer one of equal importance.
            bool qa = a.DurationMinutes <= QuickTaskMinutes, qb = b.DurationMinutes <= QuickTaskMinutes;
            if (qa != qb) return qb.CompareTo(qa);
            if (a.DueAt is not null && b.DueAt is not null) return Iso.Ms(a.DueAt).CompareTo(Iso.Ms(b.DueAt));
            // Reached when at most one side has a deadline; true sorts first here because b is
            // compared with a.
            return (b.DueAt is not null).CompareTo(a.DueAt is not null);
        }).FirstOrDefault();

        // An empty candidate list falls back to the first inbox item, and returns null when the
        // inbox is empty too.
        return best ?? inbox.FirstOrDefault();
    }

    /// <summary>
    /// Why the recommendation is what it is. Returns a code-quality string and an
    /// optional second clause (both may need <c>{minutes}</c> substituted).
    /// </summary>
    public static (string Quality, string? Second) Reason(TaskRecord task, int blockMinutes, DateTimeOffset now)
    {
        // Same one-day test as Critical, so the reason always agrees with the ranking; a deadline
        // already passed counts as critical too, since the difference is negative.
        bool critical = task.DueAt is not null && Iso.Ms(task.DueAt) - now.ToUnixTimeMilliseconds() <= 86_400_000L;
        bool splits = task.DurationMinutes > blockMinutes;

        // Urgent priority and a near deadline share one branch; urgent wording wins when both
        // hold.
        if (task.Priority == TaskPriorities.Urgent || critical)
        {
            string quality = task.Priority == TaskPriorities.Urgent ? "Urgent work stays first." : "A nearby deadline puts this first.";
            return (quality, splits ? "Start with only {minutes} minutes." : null);
        }
        if (task.Priority == TaskPriorities.High)
            return ("High importance comes before convenience.",
                splits ? "Life Anchor shortened the starting block to {minutes} minutes." : null);
        // Reached only for normal and lower priorities, so the quality string depends on whether
        // the task fits one block.
        if (!splits) return ("Important, and small enough to finish in one go.", null);
        return ("This matters. Start with a first block of {minutes} minutes.", null);
    }

    /// <summary>
    /// Upcoming tasks, excluding someday. By the chosen sort: priority (pinned
    /// first, then urgency) or deadline (soonest first, priority breaking ties).
    /// </summary>
    public static List<TaskRecord> Upcoming(IEnumerable<TaskRecord> open, string excludeId, bool byDeadline)
    {
        return StableSort(
            open.Where(t => t.Id != excludeId && t.Status != TaskStatuses.Someday).ToList(),
            (a, b) =>
            {
                int pin = (b.PinnedAt is not null).CompareTo(a.PinnedAt is not null);
                if (pin != 0) return pin;
                // A missing deadline becomes positive infinity so undated tasks sort after every
                // dated one and compare equal to each other.
                double da = a.DueAt is not null ? Iso.Ms(a.DueAt) : double.PositiveInfinity;
                double db = b.DueAt is not null ? Iso.Ms(b.DueAt) : double.PositiveInfinity;
                int due = da.CompareTo(db);
                int priority = TaskPriorities.Weight(b.Priority) - TaskPriorities.Weight(a.Priority);
                // Priority mode ranks by weight and uses the deadline only to break ties; deadline
                // mode does the reverse. Pinned tasks lead in both modes.
                if (!byDeadline) return priority != 0 ? priority : due;
                return due != 0 ? due : priority;
            });
    }

    /// <summary>Sorts with an index tiebreaker so ties keep their insertion order.</summary>
    private static List<T> StableSort<T>(List<T> items, Comparison<T> compare) =>
        items.Select((item, index) => (item, index))
             .OrderBy(x => x, Comparer<(T item, int index)>.Create((x, y) =>
             {
                 int c = compare(x.item, y.item);
                 // The original index breaks ties, so equal items keep their input order whatever
                 // the sort does.
                 return c != 0 ? c : x.index.CompareTo(y.index);
             }))
             .Select(x => x.item)
             .ToList();

    /// <summary>Completed today, by the local day (active zone).</summary>
    public static List<TaskRecord> CompletedToday(SteadyState state, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Today is the local date of now in the zone, compared against each completion converted
        // to the same zone.
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        // Trashed tasks still count here if they were completed today, and unparseable completion
        // times are skipped.
        return state.Tasks.Where(t => t.CompletedAt is not null
            && Iso.TryParse(t.CompletedAt, out var at)
            && TimeZoneInfo.ConvertTime(at, zone).Date == today).ToList();
    }

    /// <summary>Minutes actually logged per task — closed sessions plus any live partial carry.</summary>
    public static Dictionary<string, int> LoggedMinutes(SteadyState state)
    {
        var logged = new Dictionary<string, double>();
        foreach (var session in state.Sessions.Where(s => s.TaskId.Length > 0))
            logged[session.TaskId] = logged.GetValueOrDefault(session.TaskId) + session.DurationSeconds / 60.0;
        // A null carry map is treated as empty. Carry is counted in seconds, like session
        // durations.
        foreach (var (taskId, carry) in state.SessionCarry ?? new Dictionary<string, long>())
            logged[taskId] = logged.GetValueOrDefault(taskId) + carry / 60.0;
        // Rounds once per task after summing; 2.5 minutes becomes 3.
        return logged.ToDictionary(p => p.Key, p => (int)Math.Round(p.Value, MidpointRounding.AwayFromZero));
    }

    /// <summary>Money logged against each task, grouped by currency (<c>"1500 CZK · 2 USD"</c>).</summary>
    public static Dictionary<string, string> LinkedCosts(SteadyState state)
    {
        var byTask = new Dictionary<string, Dictionary<string, long>>();
        // Expenses with no task id and soft-deleted expenses never reach the totals.
        foreach (var expense in state.Expenses.Where(e => e.TaskId.Length > 0 && e.DeletedAt is null))
        {
            if (!byTask.TryGetValue(expense.TaskId, out var group))
                byTask[expense.TaskId] = group = new Dictionary<string, long>();
            // Cents are summed per currency and never converted, so each currency keeps its own
            // total.
            group[expense.Currency] = group.GetValueOrDefault(expense.Currency) + expense.AmountCents;
        }
        return byTask.ToDictionary(p => p.Key, p => Money.JoinTotals(p.Value));
    }

    // MARK: - Timeline

    /// <summary>
    /// One entry per task on <paramref name="day"/>: its reminder when that falls on
    /// the day, otherwise its deadline when that does; a soft-deleted task is skipped.
    /// </summary>
    public static List<TimelineEntry> Timeline(IEnumerable<TaskRecord> tasks, DateOnly day, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateOnly? LocalDay(string? iso)
        {
            if (!Iso.TryParse(iso, out var date)) return null;
            // Reads the wall-clock date in the given zone, so a UTC instant late in the evening
            // can land on the next local day.
            return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(date, zone).DateTime);
        }

        var entries = new List<TimelineEntry>();
        foreach (var task in tasks)
        {
            if (task.DeletedAt is not null) continue;
            string? reminder = task.RemindAt is not null && LocalDay(task.RemindAt) == day ? task.RemindAt : null;
            string? deadline = task.DueAt is not null && LocalDay(task.DueAt) == day ? task.DueAt : null;
            // A reminder on the day takes the place of a deadline on the same day, giving one
            // entry per task.
            string? at = reminder ?? deadline;
            if (at is null) continue;

            bool isReminder = reminder is not null;
            bool isDone = task.Status == TaskStatuses.Done;
            long nowMs = now.ToUnixTimeMilliseconds();
            entries.Add(new TimelineEntry(task, at, isReminder, isDone,
                Past: Iso.Ms(at) < nowMs,
                Overdue: !isDone && task.DueAt is not null && Iso.Ms(task.DueAt) < nowMs));
        }
        // Orders by the raw timestamp string, which matches time order only while every value
        // shares one format and offset; mixed offsets can sort out of time order.
        return entries.OrderBy(e => e.At, StringComparer.Ordinal).ToList();
    }

    /// <summary>One datable item on the timeline: a reminder or a deadline.</summary>
    public sealed record TimelineEntry(TaskRecord Task, string At, bool IsReminder, bool Done, bool Past, bool Overdue);
}
