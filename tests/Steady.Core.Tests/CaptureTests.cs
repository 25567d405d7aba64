/*
 * Pins down how free text typed or spoken in English, German or Turkish becomes task fields:
 * title, due and reminder times, status, priority, person, project, area and duration. Every parse
 * runs against one fixed clock, Wednesday 11:00 in Berlin, so each expected UTC string can be
 * traced by hand from local time and the zone's offset. Area inference is checked both from words
 * in the text and from a vote over past titles. The last two tests cover the JsRegex wrapper and
 * the splitter that cuts one dictation into several captures.
 */
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Tests;

public class CaptureTests
{
    // Berlin keeps daylight saving; 2026-03-25 is a Wednesday, 11:00 local (UTC+1), four days
    // before the clocks go forward.
    public static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
    /// <summary>
    /// 10:00 UTC is 11:00 in Berlin. Every expected UTC time below is local time minus one hour
    /// until the clock change, and minus two after it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Passes null as the second argument and fixes the clock and the zone, so a test varies only
    /// the text, the known categories and the area history.
    /// </summary>
    private static CaptureParse.Fields Parse(string text, IReadOnlyList<CaptureParse.Category>? categories = null,
        IReadOnlyList<CaptureParse.HistoryItem>? history = null) => CaptureParse.Parse(text, null, categories, history, Now, Berlin);

    [Fact]
    public void TaskFrom_TypedText()
    {
        var state = SteadyState.Empty with
        {
            People = [new PersonRecord { Name = "Anna" }, new PersonRecord { Name = "Anna Lee", DeletedAt = "2026-01-01" }],
        };
        // Half past three is read as 15:30 local, which is 14:30 UTC. TaskFrom also stores the
        // source label and the creation time, and sets the reminder to the due instant.
        var task = CaptureParse.TaskFrom("meeting with Anna Lee at half past three", state, "Quick capture", Now, Berlin);
        Assert.Equal("meeting with Anna Lee", task.Title);
        // The deleted person is no longer matched; the shorter known name inside it is.
        Assert.Equal("Anna", task.Person);
        Assert.Equal(("work", "inbox", "high"), (task.Area, task.Status, task.Priority));
        Assert.Equal("2026-03-25T14:30:00.000Z", task.DueAt);
        Assert.Equal(task.DueAt, task.RemindAt);
        Assert.Equal(("Quick capture", Iso.Format(Now)), (task.Source, task.CreatedAt));
        Assert.StartsWith("task-", task.Id);
    }

    /// <summary>
    /// From Wednesday 11:00 local: tomorrow at 9 is Thursday 09:00, which is 08:00 UTC. A bare
    /// three or half past three is read as afternoon, 15:00 or 15:30 local. The February date has
    /// already passed this year, so it lands in 2027 at 09:00 local. Seven in the morning has gone
    /// today, so it moves to Thursday. Two weeks on is 8 April at 09:00 local, 07:00 UTC. Where
    /// date words are not stripped, the title keeps the whole text, and twenty is written as 20.
    /// </summary>
    [Theory]
    [InlineData("call the dentist tomorrow at 9", "call the dentist", "2026-03-26T08:00:00.000Z")]
    [InlineData("yarın saat üçte annemi ara", "annemi ara", "2026-03-26T14:00:00.000Z")]
    [InlineData("morgen um halb vier Zahnarzt anrufen", "Zahnarzt anrufen", "2026-03-26T14:30:00.000Z")]
    [InlineData("heute abend um acht Wäsche waschen", "Wäsche waschen", "2026-03-25T19:00:00.000Z")]
    // A day or month word that begins with a non-ASCII letter, and "morgen" inside "übermorgen".
    [InlineData("übermorgen um 10 Uhr Zahnarzt anrufen", "Zahnarzt anrufen", "2026-03-27T09:00:00.000Z")]
    [InlineData("şubat 3 doktor randevusu", "şubat 3 doktor randevusu", "2027-02-03T08:00:00.000Z")]
    [InlineData("gym for twenty minutes at seven in the morning", "gym for 20 minutes", "2026-03-26T06:00:00.000Z")]
    // Past the clock change: 09:00 is now UTC+2.
    [InlineData("hey anchor please book a flight next week", "book a flight", "2026-04-01T07:00:00.000Z")]
    [InlineData("2 hafta sonra doktora git", "2 hafta sonra doktora git", "2026-04-08T07:00:00.000Z")]
    public void Parse_DatesAndTimesInThreeLanguages(string text, string title, string due)
    {
        var fields = Parse(text);
        Assert.Equal(title, fields.Title);
        Assert.Equal(due, fields.DueAt);
    }

    [Fact]
    public void Parse_TonightPastItsDefaultHourIsAnHourFromNow()
    {
        // 21:30:42 in Berlin, past tonight's 19:00; the seconds are cut.
        var late = new DateTimeOffset(2026, 3, 25, 20, 30, 42, TimeSpan.Zero);
        // The late instant is 20:30:42 UTC. One hour on is 21:30:42, cut to 21:30:00. The English
        // and the German phrasing must agree.
        Assert.Equal("2026-03-25T21:30:00.000Z", CaptureParse.Parse("call Lena tonight", null, null, null, late, Berlin).DueAt);
        Assert.Equal("2026-03-25T21:30:00.000Z", CaptureParse.Parse("heute abend Lena anrufen", null, null, null, late, Berlin).DueAt);
    }

    [Fact]
    public void Parse_ReminderApartFromDeadline()
    {
        // This phrasing sets only the reminder: Friday 17:00 local is 16:00 UTC, and DueAt stays
        // null.
        var remind = Parse("Remind me to pay rent on friday at 5pm");
        Assert.Equal(("pay rent", "home"), (remind.Title, remind.Area));
        Assert.Null(remind.DueAt);
        Assert.Equal("2026-03-27T16:00:00.000Z", remind.RemindAt);
        Assert.Equal("normal", remind.Priority);

        // With both phrases in one text, each time goes to its own field. The reminder is tomorrow
        // 08:00 local, 07:00 UTC, and the bare deadline Friday takes 09:00 local, 08:00 UTC.
        var deadline = Parse("send the deck, remind me tomorrow at 8 — deadline friday");
        Assert.Equal("2026-03-27T08:00:00.000Z", deadline.DueAt);
        Assert.Equal("2026-03-26T07:00:00.000Z", deadline.RemindAt);
    }

    [Fact]
    public void Parse_StatusPriorityPersonProject()
    {
        // The waiting phrase yields both the status and the person named after it.
        var waiting = Parse("waiting for Tom to send the contract");
        Assert.Equal(("waiting", "Tom", "normal"), (waiting.Status, waiting.Person, waiting.Priority));
        Assert.Equal("someday", Parse("someday learn guitar").Status);
        Assert.Equal("next", Parse("renew passport, next action").Status);
        Assert.Equal("low", Parse("not urgent: tidy the garage").Priority);
        Assert.Equal("urgent", Parse("email the report to the client asap").Priority);
        Assert.Equal("high", Parse("important: review budget").Priority);

        // @ marks the person and # the project, whose hyphen becomes a space. This text is
        // expected to be filed under meals.
        var tagged = Parse("@Mia pasta recipe #meal-prep");
        Assert.Equal(("Mia", "meal prep", "meals"), (tagged.Person, tagged.Project, tagged.Area));
        // A word that only begins with "project" is no label.
        Assert.Equal("team offsite", Parse("@Deniz bring the projector #team-offsite").Project);
        // A known category sets the project and its own area.
        var known = Parse("project: Garden plan for the weekend", [new CaptureParse.Category("Garden plan", "home")]);
        Assert.Equal(("Garden plan", "home"), (known.Project, known.Area));
        // An explicit area label sets the area directly.
        Assert.Equal("personal", Parse("spreadsheet area: personal").Area);
    }

    [Fact]
    public void Parse_Durations()
    {
        // A recognised duration sets DurationRecognized. Spoken forms are converted: an hour and a
        // half gives 90 and 2h gives 120.
        var groceries = Parse("buy groceries, takes 45 minutes");
        Assert.Equal((45, true), (groceries.DurationMinutes, groceries.DurationRecognized));
        Assert.Equal(60, Parse("book a flight, takes an hour").DurationMinutes);
        Assert.Equal(30, Parse("stretch for half an hour").DurationMinutes);
        Assert.Equal(90, Parse("write the proposal, an hour and a half").DurationMinutes);
        Assert.Equal(120, Parse("deep clean 2h").DurationMinutes);
        // 600 minutes comes back as 480.
        Assert.Equal(480, Parse("offsite for 600 minutes").DurationMinutes);
        var none = Parse("water the plants");
        // With no duration the default is 10 minutes with the flag false, so callers can tell the
        // default from a stated 10.
        Assert.Equal((10, false), (none.DurationMinutes, none.DurationRecognized));
        // Clock minutes before a non-ASCII letter are no duration.
        var meeting = Parse("saat 10:45 müşteri ile toplantı");
        Assert.Equal((10, false), (meeting.DurationMinutes, meeting.DurationRecognized));
    }

    [Fact]
    public void Area_FromWordsNegationAndHistory()
    {
        // The word dinner votes for meals.
        Assert.Equal("meals", CaptureParse.InferAreaFromText("cook pasta for dinner"));
        // A negated word does not vote.
        Assert.Null(CaptureParse.InferAreaFromText("no laundry today"));
        // Three past titles share the word Zeppelin: two are personal and one is work, so the
        // majority gives personal.
        var history = new List<CaptureParse.HistoryItem> { new("Renew Zeppelin membership", "personal"), new("Zeppelin invoice", "work"), new("Zeppelin tickets", "personal") };
        Assert.Equal("personal", CaptureParse.InferAreaFromHistory("Zeppelin again", history));
        // With only the first two items the vote ties one to one, and no area is inferred.
        Assert.Null(CaptureParse.InferAreaFromHistory("Zeppelin again", history.Take(2).ToList()));
        var fields = Parse("Zeppelin again", history: history);
        Assert.Equal(("personal", true), (fields.Area, fields.AreaRecognized));
        // With no matching word and no history the area falls back to work, flagged as not
        // recognised.
        Assert.Equal(("work", false), (Parse("Xylo").Area, Parse("Xylo").AreaRecognized));
    }

    [Fact]
    public void JsRegex_NonWordInsideAClassAfterAnotherItem()
    {
        // Under JavaScript semantics \w covers ASCII only, so é counts as non-word and matches \W,
        // while b does not.
        var pattern = JsRegex.Create(@"^[a\W]+$");
        Assert.True(pattern.IsMatch("a-é "));
        Assert.False(pattern.IsMatch("ab"));
    }

    [Fact]
    public void SplitVoiceCapture_OnSpokenSeparators()
    {
        // Separators in English, German and Turkish, capitalised or not, split the text, and so do
        // blank lines. A trailing separator leaves no empty item.
        Assert.Equal(["buy milk", "call mum", "Steuer machen", "faturayı öde", "water plants"],
            Money.SplitVoiceCapture("buy milk New Task call mum neue Aufgabe Steuer machen yeni görev faturayı öde\n\nwater plants next task"));
        // Inside another word the phrase is no separator.
        Assert.Equal(["renew taskforce badge"], Money.SplitVoiceCapture("renew taskforce badge"));
    }
}
