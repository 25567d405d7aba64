/*
 * Tests the planning helpers. They pick the next open task and explain the choice, list the tasks
 * that follow, count today's completions and the logged minutes, total the linked costs per
 * currency, and build one day's timeline. All of it runs at 10:00 UTC on 2026-03-25 in Berlin.
 */
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Tests;

public class PlanningTests
{
    private static readonly TimeZoneInfo Berlin = CaptureTests.Berlin;
    private static readonly DateTimeOffset Now = new(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a test task whose title is its id. It defaults to status "next", priority "normal"
    /// and 10 minutes.
    /// </summary>
    private static TaskRecord Task(string id, string status = "next", string priority = "normal", string? due = null, int minutes = 10) =>
        new() { Id = id, Title = id, Status = status, Priority = priority, DueAt = due, DurationMinutes = minutes };

    [Fact]
    public void Recommended_RanksOpenWork()
    {
        var state = SteadyState.Empty with
        {
            Tasks =
            [
                Task("someday", "someday", "urgent"),
                Task("waiting", "waiting", "urgent"),
                Task("done", "done", "urgent"),
                Task("trashed", priority: "urgent") with { DeletedAt = "2026-03-01" },
                Task("high-long", priority: "high", minutes: 90),
                Task("high-quick", priority: "high", minutes: 20),
                Task("due-soon", due: "2026-03-25T20:00:00.000Z"),
                Task("inbox-normal", "inbox"),
            ],
        };
        // Done and deleted tasks drop out, while someday, waiting and inbox tasks stay in: 8 - 2 =
        // 6.
        var open = Planning.OpenTasks(state);
        Assert.Equal(6, open.Count);
        Assert.Equal(["waiting"], Planning.Waiting(open).Select(t => t.Id));
        // Inbox tasks are passed separately, as the pool for the fallback.
        var inbox = open.Where(t => t.Status == "inbox").ToList();

        // A deadline within a day leads, then weight, then the quick one.
        Assert.Equal("due-soon", Planning.Recommended(open, inbox, Now)!.Id);
        // With no deadline, two high tasks remain, and the 20-minute one beats the 90-minute one.
        var noDeadline = open.Where(t => t.Id != "due-soon").ToList();
        Assert.Equal("high-quick", Planning.Recommended(noDeadline, inbox, Now)!.Id);
        // An urgent inbox item counts; a normal one only as the fallback.
        Assert.Equal("urgent-inbox", Planning.Recommended([.. noDeadline, Task("urgent-inbox", "inbox", "urgent")], inbox, Now)!.Id);
        // Only a normal inbox task is left, so the fallback returns it.
        Assert.Equal("inbox-normal", Planning.Recommended(inbox, inbox, Now)!.Id);
        // With nothing to pick, the result is null.
        Assert.Null(Planning.Recommended([], [], Now));
    }

    [Fact]
    public void Reason_SaysWhy()
    {
        // The second text keeps its {minutes} placeholder for the caller to fill. A 60-minute
        // urgent task with a 25-minute block gets the short-start line.
        Assert.Equal(("Urgent work stays first.", "Start with only {minutes} minutes."),
            Planning.Reason(Task("t", priority: "urgent", minutes: 60), 25, Now));
        // A deadline that has already passed still counts as nearby.
        Assert.Equal(("A nearby deadline puts this first.", null),
            Planning.Reason(Task("t", due: "2026-03-24T00:00:00.000Z"), 25, Now));
        Assert.Equal(("High importance comes before convenience.", "Life Anchor shortened the starting block to {minutes} minutes."),
            Planning.Reason(Task("t", priority: "high", minutes: 60), 25, Now));
        // 25 minutes fits the 25-minute block, so the task is small enough to finish. 26 minutes
        // on the next line does not fit.
        Assert.Equal(("Important, and small enough to finish in one go.", null), Planning.Reason(Task("t", minutes: 25), 25, Now));
        Assert.Equal(("This matters. Start with a first block of {minutes} minutes.", null), Planning.Reason(Task("t", minutes: 26), 25, Now));
    }

    [Fact]
    public void Upcoming_ByPriorityOrByDeadline()
    {
        var open = new[]
        {
            Task("normal-soon", due: "2026-03-26T08:00:00.000Z"),
            Task("high-later", priority: "high", due: "2026-03-30T08:00:00.000Z"),
            Task("urgent-undated", priority: "urgent"),
            Task("pinned-low", priority: "low") with { PinnedAt = "2026-03-01" },
            Task("someday", "someday", "urgent"),
            Task("current", priority: "urgent"),
        };
        // The current task and the someday task are left out, and the pinned task leads. Without
        // the flag the rest go by priority. With the flag they go by deadline, with undated tasks
        // last.
        Assert.Equal(["pinned-low", "urgent-undated", "high-later", "normal-soon"], Planning.Upcoming(open, "current", false).Select(t => t.Id));
        Assert.Equal(["pinned-low", "normal-soon", "high-later", "urgent-undated"], Planning.Upcoming(open, "current", true).Select(t => t.Id));
    }

    [Fact]
    public void CompletedToday_LoggedMinutes_LinkedCosts()
    {
        var state = SteadyState.Empty with
        {
            Tasks =
            [
                // 23:30 UTC on the 24th is already the 25th in Berlin.
                Task("late", "done") with { CompletedAt = "2026-03-24T23:30:00.000Z" },
                Task("yesterday", "done") with { CompletedAt = "2026-03-24T22:30:00.000Z" },
                Task("bad", "done") with { CompletedAt = "soon" },
            ],
            Sessions =
            [
                new FocusSessionRecord { TaskId = "a", DurationSeconds = 90 },
                new FocusSessionRecord { TaskId = "a", DurationSeconds = 60 },
                new FocusSessionRecord { TaskId = "", DurationSeconds = 600 },
            ],
            SessionCarry = new() { ["b"] = 30 },
            Expenses =
            [
                new ExpenseRecord { TaskId = "a", AmountCents = 1500, Currency = "EUR" },
                new ExpenseRecord { TaskId = "a", AmountCents = 250, Currency = "EUR" },
                new ExpenseRecord { TaskId = "a", AmountCents = 200, Currency = "USD" },
                new ExpenseRecord { TaskId = "a", AmountCents = 999, Currency = "USD", DeletedAt = "2026-03-01" },
            ],
        };
        // 00:30 in Berlin on the 25th counts as today, and 23:30 on the 24th does not. The
        // unreadable time is skipped.
        Assert.Equal(["late"], Planning.CompletedToday(state, Now, Berlin).Select(t => t.Id));
        // Task a has 90 + 60 = 150 seconds and reads as 3 minutes. The carry of 30 for b reads as
        // 1. The session with no task is not counted.
        Assert.Equal(new Dictionary<string, int> { ["a"] = 3, ["b"] = 1 }, Planning.LoggedMinutes(state));
        // Costs are grouped by currency, and the deleted expense is left out: EUR 1500 + 250 =
        // 1750, which gives €17.50.
        Assert.Equal("€17.50 · $2.00", Planning.LinkedCosts(state)["a"]);
        // A null carry gives an empty map.
        Assert.Equal(new Dictionary<string, int>(), Planning.LoggedMinutes(SteadyState.Empty with { SessionCarry = null }));
    }

    [Fact]
    public void Timeline_OneEntryPerTaskOnTheDay()
    {
        var tasks = new[]
        {
            Task("both") with { RemindAt = "2026-03-25T07:00:00.000Z", DueAt = "2026-03-25T16:00:00.000Z" },
            Task("overdue") with { DueAt = "2026-03-25T08:00:00.000Z" },
            Task("done", "done") with { DueAt = "2026-03-25T09:00:00.000Z" },
            // 23:30 UTC is the next day in Berlin.
            Task("tomorrow") with { DueAt = "2026-03-25T23:30:00.000Z" },
            Task("trashed") with { DueAt = "2026-03-25T12:00:00.000Z", DeletedAt = "2026-03-25" },
        };
        // The result holds one entry per task on the local day. "tomorrow" falls on the 26th in
        // Berlin, and the deleted task is left out.
        var entries = Planning.Timeline(tasks, new DateOnly(2026, 3, 25), Now, Berlin);
        Assert.Equal(["both", "overdue", "done"], entries.Select(e => e.Task.Id));
        // "both" shows its reminder at 07:00Z, which is earlier than its deadline. The reminder is
        // before now but not overdue.
        Assert.Equal(("2026-03-25T07:00:00.000Z", true, true, false), (entries[0].At, entries[0].IsReminder, entries[0].Past, entries[0].Overdue));
        // A deadline at 08:00Z that has passed on an open task is overdue. A done task with the
        // same kind of deadline is not.
        Assert.True(entries[1].Overdue);
        Assert.Equal((true, false), (entries[2].Done, entries[2].Overdue));
    }
}
