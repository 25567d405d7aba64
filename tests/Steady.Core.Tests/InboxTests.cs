/*
 * Fixes the inbox rules for captured tasks at a fixed Wednesday 11:00 in Berlin. The tests cover
 * which tasks are suggested, mine or snoozed, how snooze times are offered and applied, and how a
 * capture is approved or sorted. They also cover how message excerpts are cut and stripped, how
 * notes are made, sorted, searched and merged, and how reason text is shown. Inputs are in UTC,
 * and local rules are traced through the zone's offset: UTC+1 before the clock change and UTC+2
 * after it.
 */
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Tests;

public class InboxTests
{
    private static readonly TimeZoneInfo Berlin = CaptureTests.Berlin;
    // Wednesday 2026-03-25, 11:00 in Berlin.
    private static readonly DateTimeOffset Now = new(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds an inbox task whose title equals its id, so assertions can list ids.
    /// </summary>
    private static TaskRecord Task(string id, string source, string created, string status = "inbox") =>
        new() { Id = id, Title = id, Source = source, CreatedAt = created, Status = status };

    [Fact]
    public void Split_SuggestedMineSnoozed()
    {
        var tasks = new[]
        {
            Task("mail-old", "gmail: boss@example.com", "2026-03-20T08:00:00.000Z"),
            Task("whatsapp", "WhatsApp: Mum", "2026-03-24T08:00:00.000Z"),
            Task("typed", "Quick capture", "2026-03-21T08:00:00.000Z"),
            Task("voice", "voice", "2026-03-23T08:00:00.000Z"),
            Task("snoozed-late", "gmail", "2026-03-22T08:00:00.000Z") with { SnoozedUntil = "2026-03-28T08:00:00.000Z" },
            Task("snoozed-soon", "", "2026-03-22T08:00:00.000Z") with { SnoozedUntil = "2026-03-26T08:00:00.000Z" },
            Task("woke", "", "2026-03-19T08:00:00.000Z") with { SnoozedUntil = "2026-03-25T09:00:00.000Z" },
            Task("done", "", "2026-03-25T08:00:00.000Z", "next"),
            Task("trashed", "", "2026-03-25T08:00:00.000Z") with { DeletedAt = "2026-03-25T09:00:00.000Z" },
        };
        // Suggested holds tasks from gmail and WhatsApp sources, newest created first. Mine holds
        // typed, voice or blank sources, newest first. Snoozed holds tasks still snoozed at Now,
        // soonest wake first, whatever their source. The woke task's snooze ended at 09:00 UTC,
        // before Now, so it is back in Mine. The task with status next and the deleted task appear
        // in no section.
        var sections = InboxQueue.Split(tasks, Now);
        Assert.Equal(["whatsapp", "mail-old"], sections.Suggested.Select(t => t.Id));
        Assert.Equal(["voice", "typed", "woke"], sections.Mine.Select(t => t.Id));
        Assert.Equal(["snoozed-soon", "snoozed-late"], sections.Snoozed.Select(t => t.Id));
        // Count is Suggested plus Mine, 2 + 3; snoozed tasks are not counted.
        Assert.Equal(5, InboxQueue.Count(tasks, Now));
        // Source maps labels to kinds: a shared email counts as Gmail, Signal as a message, an
        // empty label or quick capture as typed, and Alexa as other.
        Assert.Equal(
            [InboxQueue.Gmail, InboxQueue.Message, InboxQueue.Shared, InboxQueue.Voice, InboxQueue.Typed, InboxQueue.Typed, InboxQueue.Other],
            new[] { "Shared email", "captured from Signal", "shared link", "Voice memo", "", "quick capture", "Alexa" }.Select(InboxQueue.Source));
    }

    [Fact]
    public void SnoozeOptions_FollowTheLocalWeek()
    {
        // Wednesday 11:00: all four, each at a concrete local time.
        var wednesday = InboxQueue.SnoozeOptions(Now, Berlin);
        // Later is three hours on. Tomorrow and weekend are 09:00 local, 08:00 UTC, on Thursday
        // and on Saturday. Next week is Monday 09:00.
        Assert.Equal(["later", "tomorrow", "weekend", "nextWeek"], wednesday.Select(o => o.Key));
        Assert.Equal(Now.AddHours(3), wednesday[0].Until);
        Assert.Equal(new DateTimeOffset(2026, 3, 26, 8, 0, 0, TimeSpan.Zero), wednesday[1].Until);
        Assert.Equal(new DateTimeOffset(2026, 3, 28, 8, 0, 0, TimeSpan.Zero), wednesday[2].Until);
        // Monday the 30th is past the clock change: 09:00 is 07:00 UTC.
        Assert.Equal(new DateTimeOffset(2026, 3, 30, 7, 0, 0, TimeSpan.Zero), wednesday[3].Until);

        // Friday 19:00: too late for "later", and Saturday is only a day off.
        var friday = InboxQueue.SnoozeOptions(new DateTimeOffset(2026, 3, 27, 18, 0, 0, TimeSpan.Zero), Berlin);
        Assert.Equal(["tomorrow", "nextWeek"], friday.Select(o => o.Key));
        // A Monday's "next week" is the Monday after.
        var monday = InboxQueue.SnoozeOptions(new DateTimeOffset(2026, 3, 23, 7, 0, 0, TimeSpan.Zero), Berlin);
        // Monday 08:00 local on the 23rd gives the 30th at 09:00 local, which is 07:00 UTC.
        Assert.Equal(new DateTimeOffset(2026, 3, 30, 7, 0, 0, TimeSpan.Zero), monday.Last().Until);
    }

    [Fact]
    public void Snooze_Wake_Approve_Sort()
    {
        var task = Task("t", "gmail", "2026-03-24T08:00:00.000Z");
        // Snoozes until a day after Now. Wake clears the snooze, so the task is no longer snoozed
        // at the same instant.
        var snoozed = InboxQueue.Snooze(task, Now.AddDays(1), Now);
        Assert.True(InboxQueue.IsSnoozed(snoozed, Now));
        Assert.False(InboxQueue.IsSnoozed(InboxQueue.Wake(snoozed, Now), Now));

        // Approve moves the task to next and clears the snooze. A task with a reminder becomes
        // scheduled instead.
        Assert.Equal(("next", null), (InboxQueue.Approve(snoozed, Now).Status, InboxQueue.Approve(snoozed, Now).SnoozedUntil));
        Assert.Equal("scheduled", InboxQueue.Approve(task with { RemindAt = "2026-03-26T08:00:00.000Z" }, Now).Status);
        Assert.Equal("someday", InboxQueue.SortCapture(snoozed, "someday", Now, Berlin).Status);
        // Sorting to next a task that has a due time gives scheduled.
        Assert.Equal("scheduled", InboxQueue.SortCapture(task with { DueAt = "2026-03-26T08:00:00.000Z" }, "next", Now, Berlin).Status);
        // Anything else: Next, due by the end of today, no reminder.
        var today = InboxQueue.SortCapture(task with { RemindAt = "2026-03-26T08:00:00.000Z" }, "today", Now, Berlin);
        // The end of today is 23:59 local on the 25th, which is 22:59 UTC at UTC+1.
        Assert.Equal(("next", "2026-03-25T22:59:00.000Z", null), (today.Status, today.DueAt, today.RemindAt));
        Assert.Equal(Iso.Format(Now), today.UpdatedAt);
    }

    [Fact]
    public void MessageExcerpt_CutsAtAWordBoundary()
    {
        // Newlines, tabs and runs of spaces collapse to single spaces.
        Assert.Equal("two lines of text", InboxQueue.MessageExcerpt("two\n  lines\tof text"));
        var words = string.Join(" ", Enumerable.Repeat("word", 80));
        var excerpt = InboxQueue.MessageExcerpt(words);
        // Eighty words run past the limit, so the cut falls after a whole word and ends in an
        // ellipsis.
        Assert.True(excerpt.Length <= InboxQueue.MessageExcerptLength);
        Assert.EndsWith("word…", excerpt);
        // One long word: no boundary worth keeping, so a hard cut.
        Assert.Equal(new string('x', 9) + "…", InboxQueue.MessageExcerpt(new string('x', 40), 10));
    }

    [Fact]
    public void GmailExcerpt_StrippedBackOff()
    {
        // Gmail details hold the task's own line, then the message, separated by blank lines. The
        // same details under a typed source count as no excerpt.
        var task = Task("t", "gmail", "") with { Details = "Pay the invoice\n\nFrom Bob <bob@example.com>\n\nHi, see attached.\n\nOpen Gmail to read the full message." };
        Assert.True(InboxQueue.HasMessageExcerpt(task));
        Assert.False(InboxQueue.HasMessageExcerpt(task with { Source = "typed" }));
        // Stripping keeps only the first paragraph, after which no excerpt is found.
        var stripped = InboxQueue.WithoutMessageExcerpt(task, Now);
        Assert.Equal("Pay the invoice", stripped.Details);
        Assert.False(InboxQueue.HasMessageExcerpt(stripped));
    }

    [Fact]
    public void NoteFromTask_NamesItsSource()
    {
        var task = Task("t", "gmail: bob", "") with { Title = "  Call Bob ", Details = " about rent " };
        // Title and body are trimmed. A gmail source is shown as Gmail, an empty one as Quick
        // capture, and other labels are kept as written.
        var note = InboxQueue.NoteFromTask(task, "note-1", Now);
        Assert.Equal(("note-1", "Call Bob", "about rent", "Gmail", null), (note.Id, note.Title, note.Body, note.Source, note.PinnedAt));
        Assert.Equal("Quick capture", InboxQueue.NoteFromTask(task with { Source = "" }, "n", Now).Source);
        Assert.Equal("WhatsApp: Mum", InboxQueue.NoteFromTask(task with { Source = "WhatsApp: Mum" }, "n", Now).Source);
    }

    [Fact]
    public void Notes_SortFilterMerge()
    {
        var notes = new[]
        {
            new NoteRecord { Id = "old", Title = "Κάτωψη σοφίτας", UpdatedAt = "2026-03-01T00:00:00.000Z" },
            new NoteRecord { Id = "new", Title = "Groceries", Body = "Crème FRAÎCHE, eggs", UpdatedAt = "2026-03-20T00:00:00.000Z" },
            new NoteRecord { Id = "pin-old", Title = "Iğdır trip", PinnedAt = "2026-01-01T00:00:00.000Z", UpdatedAt = "2026-01-01T00:00:00.000Z" },
            new NoteRecord { Id = "pin-new", Title = "Wifi", PinnedAt = "2026-02-01T00:00:00.000Z", UpdatedAt = "2026-01-01T00:00:00.000Z" },
        };
        // Pinned notes come first, newest pin first, then the rest by UpdatedAt, newest first.
        Assert.Equal(["pin-new", "pin-old", "new", "old"], InboxQueue.SortNotes(notes).Select(n => n.Id));
        // Search ignores case and accents, and every word of the query must match. Creme finds
        // Crème along with eggs, Greek capitals find lower case, and igdir finds Iğdır.
        Assert.Equal(["new"], InboxQueue.FilterNotes(notes, " creme  eggs ").Select(n => n.Id));
        Assert.Equal(["old"], InboxQueue.FilterNotes(notes, "ΚΑΤΩΨΗ").Select(n => n.Id));
        Assert.Equal(["pin-old"], InboxQueue.FilterNotes(notes, "igdir").Select(n => n.Id));
        // Words must not match across the join of title and body.
        Assert.Empty(InboxQueue.FilterNotes(notes, "groceriescrème"));
        // A blank query keeps all four notes.
        Assert.Equal(4, InboxQueue.FilterNotes(notes, "  ").Count);

        // Merge replaces the note with the same id by the synced copy and puts the synced notes
        // first, followed by the others in their given order.
        var merged = InboxQueue.MergeNotes([notes[1] with { Title = "synced" }], notes);
        Assert.Equal(["new", "old", "pin-old", "pin-new"], merged.Select(n => n.Id));
        Assert.Equal("synced", merged[0].Title);
    }

    [Fact]
    public void DescribeReason_TranslatesPartsButNotNames()
    {
        // The reason is parts joined by plus signs, including one empty part and a padded name.
        var reason = "urgent + " + InboxQueue.MentionReason(" Ayşe ") + " +  + due soon";
        Assert.Equal(["urgent", "mentions Ayşe", "due soon"], InboxQueue.ReasonParts(reason));
        // Empty parts are dropped and the name is trimmed. Only the fixed words pass through the
        // translate function, so Ayşe stays as written. A null reason yields an empty string.
        Assert.Equal("URGENT · MENTIONS Ayşe · DUE SOON", InboxQueue.DescribeReason(reason, part => part.ToUpperInvariant()));
        Assert.Equal("", InboxQueue.DescribeReason(null, part => part));
    }
}
