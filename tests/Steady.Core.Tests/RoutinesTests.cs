/*
 * Checks the Routines logic on hand-built records. It covers stepping a due time by repeat rule,
 * and pausing, resuming and skipping a repeating task that has an end day. It also covers
 * validating and normalising a routine draft, and counting completions by UTC day.
 */
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Tests;

public class RoutinesTests
{
    private static readonly TimeZoneInfo Berlin = CaptureTests.Berlin;

    /// <summary>
    /// Each row gives a rule, a start and the expected next due time. All rows keep 09:00 UTC, so a
    /// step changes only the day, and weekly adds seven. The Unix epoch passed as the clock keeps
    /// the rows off the real date.
    /// </summary>
    [Theory]
    [InlineData("daily", "2026-03-27T09:00:00.000Z", "2026-03-28T09:00:00.000Z")]
    // Friday to Monday.
    [InlineData("weekdays", "2026-03-27T09:00:00.000Z", "2026-03-30T09:00:00.000Z")]
    // Monday to Saturday.
    [InlineData("weekends", "2026-03-23T09:00:00.000Z", "2026-03-28T09:00:00.000Z")]
    [InlineData("weekly", "2026-03-27T09:00:00.000Z", "2026-04-03T09:00:00.000Z")]
    public void AdvanceRecurringDate_StepsByRule(string rule, string from, string next) =>
        Assert.Equal(next, Routines.AdvanceRecurringDate(from, rule, DateTimeOffset.UnixEpoch));

    [Fact]
    public void PauseResumeSkip_WithARepeatEnd()
    {
        // Now is past the 09:00 occurrence of the same day, so resuming lands on the day after.
        var now = new DateTimeOffset(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);
        var task = new TaskRecord
        {
            Id = "t", Status = "scheduled", RepeatRule = "daily", PinnedAt = "2026-03-01",
            DueAt = "2026-03-20T09:00:00.000Z", RemindAt = "2026-03-20T08:30:00.000Z", RepeatEndAt = "2026-03-27",
        };
        // Pausing clears the pin and leaves no active reminder; later calls start from this paused
        // copy.
        var paused = Routines.Pause(task, now);
        Assert.True(Routines.IsPaused(paused));
        Assert.Null(paused.PinnedAt);
        Assert.False(Reminders.TaskReminderIsActive(paused));

        // Resumed at the next occurrence after now, the reminder kept half an hour ahead.
        var resumed = Routines.Resume(paused, now)!;
        Assert.Equal(("scheduled", "2026-03-26T09:00:00.000Z", "2026-03-26T08:30:00.000Z"), (resumed.Status, resumed.DueAt, resumed.RemindAt));

        // The end day itself is still inside the window; the day after is not.
        var skipped = Routines.SkipOccurrence(resumed, now)!;
        Assert.Equal("2026-03-27T09:00:00.000Z", skipped.DueAt);
        Assert.Null(Routines.SkipOccurrence(skipped, now));
        Assert.Equal("someday", Routines.SkipOccurrence(paused, now)!.Status);
        Assert.Null(Routines.Resume(task with { RepeatEndAt = "2026-03-24" }, now));
        // No end at all, empty or missing, never caps.
        Assert.NotNull(Routines.SkipOccurrence(skipped with { RepeatEndAt = "" }, now));
        Assert.Null(Routines.SkipOccurrence(task with { RepeatRule = "none" }, now));
    }

    [Fact]
    public void Draft_ProblemStepsAndRecord()
    {
        // Problem names the first bad field: a whitespace-only name gives name, an hour of 24
        // gives time, and a padded single-digit time passes.
        Assert.Equal("name", Routines.Problem(new Routines.Draft(" ", "", "07:00", "personal")));
        Assert.Equal("time", Routines.Problem(new Routines.Draft("Stretch", "", "24:00", "personal")));
        Assert.Null(Routines.Problem(new Routines.Draft("Stretch", "", " 7:05 ", "personal")));

        // Steps splits on CRLF, LF and a lone CR, strips dash, bullet and numbered markers, drops
        // blank lines and trims. A middle dot also separates steps.
        Assert.Equal(["Fill water", "Stretch", "Breathe"], Routines.Steps("- Fill water\r\n\n2) Stretch\r• Breathe"));
        Assert.Equal(["a", "b"], Routines.Steps("a · b"));

        var now = new DateTimeOffset(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);
        // With no earlier record, the id argument is used. The name is trimmed, star markers come
        // off the detail, the hour is padded to two digits and the routine starts enabled.
        var created = Routines.FromDraft(new Routines.Draft(" Morning ", "* one\n* two", "7:05", "personal"), null, "routine-1", now);
        Assert.Equal(("routine-1", "Morning", "one\ntwo", "07:05", 1), (created.Id, created.Name, created.Detail, created.Time, created.Enabled));
        var before = created with { Enabled = 0, CompletionHistory = ["2026-03-24"], CreatedAt = "2026-01-01" };
        // Given an earlier record, its id, enabled flag, creation time and history survive the
        // edit, and the drafted fields such as the area change.
        var edited = Routines.FromDraft(new Routines.Draft("Evening", "", "21:30", "home"), before, "ignored", now.AddDays(1));
        Assert.Equal(("routine-1", 0, "2026-01-01", "home"), (edited.Id, edited.Enabled, edited.CreatedAt, edited.Area));
        Assert.Equal(["2026-03-24"], edited.CompletionHistory);
    }

    [Fact]
    public void CompletionHistory_ByUtcDay()
    {
        var routine = new RoutineRecord { CompletionHistory = ["2026-03-25", "2026-03-23", "2026-03-23", "2026-03-18"] };
        // 23:30 in Berlin on the 25th is still the 25th in UTC.
        var now = new DateTimeOffset(2026, 3, 25, 23, 30, 0, TimeSpan.FromHours(1));
        // Seven days cover today and the six before. That leaves out the entry a week back, and
        // the repeated day counts once, giving 2. Eight days take the oldest entry in, giving 3.
        Assert.Equal(2, Routines.DoneInLastDays(routine.CompletionHistory, 7, now));
        Assert.Equal(3, Routines.DoneInLastDays(routine.CompletionHistory, 8, now));
        Assert.Equal(0, Routines.DoneInLastDays(null, 7, now));
        Assert.True(Routines.DoneToday(routine, now));
        // Two hours later is 00:30 UTC on the next day, so today's entry no longer matches.
        Assert.False(Routines.DoneToday(routine, now.AddHours(2)));
    }
}
