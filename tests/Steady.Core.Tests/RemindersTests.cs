/*
 * Tests which task and routine reminders are due now and which ones come later. Reminder times are
 * read in Berlin time. Reminders already shown are tracked by their keys, so each one rings only
 * once.
 */
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Tests;

public class RemindersTests
{
    private static readonly TimeZoneInfo Berlin = CaptureTests.Berlin;

    [Fact]
    public void Due_InsideTheGraceWindow_OnceEach()
    {
        var now = new DateTimeOffset(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);
        var tasks = new[]
        {
            new TaskRecord { Id = "now", RemindAt = "2026-03-25T10:00:00.000Z" },
            new TaskRecord { Id = "29min", RemindAt = "2026-03-25T09:31:00.000Z" },
            new TaskRecord { Id = "30min", RemindAt = "2026-03-25T09:30:00.000Z" },
            new TaskRecord { Id = "future", RemindAt = "2026-03-25T10:01:00.000Z" },
            new TaskRecord { Id = "done", RemindAt = "2026-03-25T09:50:00.000Z", Status = "done" },
            new TaskRecord { Id = "paused", RemindAt = "2026-03-25T09:50:00.000Z", Status = "someday", RepeatRule = "daily" },
            // Naive wall time reads in the zone: 10:45 in Berlin is 09:45 UTC.
            new TaskRecord { Id = "local", RemindAt = "2026-03-25T10:45:00" },
        };
        var routines = new[]
        {
            new RoutineRecord { Id = "r", Time = "10:40", Enabled = 1 },
            new RoutineRecord { Id = "off", Time = "10:40", Enabled = 0 },
            new RoutineRecord { Id = "no-clock", Time = "morning", Enabled = 1 },
        };
        // The key of the "now" reminder is marked as shown, so it is left out.
        var shown = new HashSet<string> { Reminders.TaskKey(tasks[0]) };
        // The window reaches back 30 minutes: 09:31 is in and 09:30 is out. Future, done and
        // someday tasks are out, even with a repeat rule. Routine r at 10:40 Berlin is 09:40Z.
        // Disabled routines and routines with a time that is not a clock time are out. The results
        // are ordered 09:31, 09:40, 09:45.
        var due = Reminders.Due(tasks, routines, now, shown.Contains, Berlin);
        Assert.Equal(["29min", "r", "local"], due.Select(r => r switch
        {
            Reminders.TaskReminder t => t.Task.Id,
            Reminders.RoutineReminder x => x.Routine.Id,
            _ => "",
        }));
        // A routine key holds the local date without zero padding, followed by the routine id.
        Assert.Equal("steady.routine-alert.2026-3-25.r", due[1].Key);
        // A moved reminder gets a new key, so it may ring again.
        Assert.NotEqual(Reminders.TaskKey(tasks[0]), Reminders.TaskKey(tasks[0] with { RemindAt = "2026-03-25T10:05:00.000Z" }));
    }

    [Fact]
    public void Due_YesterdaysRoutineAcrossMidnight()
    {
        // 00:10 on the 26th in Berlin; a 23:50 routine rang twenty minutes ago, on the 25th.
        var now = new DateTimeOffset(2026, 3, 25, 23, 10, 0, TimeSpan.Zero);
        // The lookback crosses local midnight, so the routine is found on the previous day and
        // keyed with the 25th.
        var due = Assert.Single(Reminders.Due([], [new RoutineRecord { Id = "r", Time = "23:50", Enabled = 1 }], now, _ => false, Berlin));
        Assert.Equal(("steady.routine-alert.2026-3-25.r", new DateTimeOffset(2026, 3, 25, 22, 50, 0, TimeSpan.Zero)), (due.Key, due.At));
    }

    [Fact]
    public void Upcoming_TasksAndEachDaysRoutine()
    {
        // Saturday 28th 12:00 Berlin; the clocks go forward overnight.
        var from = new DateTimeOffset(2026, 3, 28, 11, 0, 0, TimeSpan.Zero);
        var tasks = new[]
        {
            new TaskRecord { Id = "in", Title = "in", RemindAt = "2026-03-30T10:00:00.000Z" },
            new TaskRecord { Id = "at-from", RemindAt = "2026-03-28T11:00:00.000Z" },
            new TaskRecord { Id = "at-until", RemindAt = "2026-03-31T11:00:00.000Z" },
            new TaskRecord { Id = "after", RemindAt = "2026-03-31T11:00:01.000Z" },
        };
        // The window starts after from and ends at until, with until included: at-from is out and
        // at-until is in. Routine r recurs at 08:00 Berlin each day. On the 28th that time has
        // already passed. From the 29th, summer time makes it 06:00Z.
        var upcoming = Reminders.Upcoming(tasks, [new RoutineRecord { Id = "r", Time = "08:00", Enabled = 1 }], from, from.AddDays(3), Berlin);
        Assert.Equal(
            [
                new DateTimeOffset(2026, 3, 29, 6, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 3, 30, 6, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 3, 30, 10, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 3, 31, 6, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2026, 3, 31, 11, 0, 0, TimeSpan.Zero),
            ],
            upcoming.Select(r => r.At));
        Assert.IsType<Reminders.TaskReminder>(upcoming[2]);
    }
}
