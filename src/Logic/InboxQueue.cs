using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Steady.Core.Models;

namespace Steady.Core.Logic;

/// Triage buckets for the Inbox: Suggested (automatic sources, newest first), Mine
/// (deliberate captures the person wrote themselves, newest first), Snoozed
/// (resurfaces when its time comes). On disk a row has no field for "suggested",
/// just a source string: "gmail: …" or "WhatsApp: …" is a suggestion, everything
/// else was written by the person. Any suggestion can be snoozed, approved or
/// thrown into Next / Scheduled / Someday.
public static partial class InboxQueue
{
	/// The six source labels.
	public const string Gmail = "gmail";
	public const string Message = "message";
	public const string Shared = "shared";
	public const string Voice = "voice";
	public const string Typed = "typed";
	public const string Other = "other";

	/// How many characters of an automatic capture's body are shown as its excerpt
	/// before it is cut at a word boundary with "…" appended.
	public const int MessageExcerptLength = 280;

	/// Bucket a raw source string into a label: email = Gmail, anything captured
	/// from a message app = Message, anything shared = Shared, anything from voice
	/// dictation = Voice, an empty string or one containing "quick capture" = Typed.
	/// Case-insensitive, any part of the string counts, checked in that order.
	/// Anything left over falls through to Other.
	[GeneratedRegex("^gmail(?![A-Za-z0-9_])|^gmail:|email", RegexOptions.IgnoreCase)]
	private static partial Regex GmailSource();
	[GeneratedRegex("captured from|whatsapp|message", RegexOptions.IgnoreCase)]
	private static partial Regex MessageSource();
	[GeneratedRegex("shared", RegexOptions.IgnoreCase)]
	private static partial Regex SharedSource();
	[GeneratedRegex("voice", RegexOptions.IgnoreCase)]
	private static partial Regex VoiceSource();
	[GeneratedRegex(@"quick capture", RegexOptions.IgnoreCase)]
	private static partial Regex TypedSource();
	public static string Source(string? source)
	{
		// Null and surrounding spaces reduce to an empty string, which the Typed check below
		// catches. Since the checks run in order, a source like "shared email" lands in Gmail.
		var text = (source ?? "").Trim();
		// "email" can match anywhere in the string, so any source mentioning email is Gmail before
		// the message check is reached.
		if (GmailSource().IsMatch(text))
			return Gmail;
		if (MessageSource().IsMatch(text))
			return Message;
		if (SharedSource().IsMatch(text))
			return Shared;
		if (VoiceSource().IsMatch(text))
			return Voice;
		// An empty source only reaches this point because none of the patterns above can match an
		// empty string.
		if (text.Length == 0 || TypedSource().IsMatch(text))
			return Typed;
		return Other;
	}

	/// True when a task's source ties it to an automatic place (email or a captured
	/// message): such a task shows as a suggestion the person can approve, edit, or
	/// dismiss.
	public static bool IsSuggestion(TaskRecord task)
	{
		// Only Gmail and Message count; Shared, Voice, Typed and Other all go to Mine.
		var bucket = Source(task.Source);
		return bucket == Gmail || bucket == Message;
	}

	/// True while a row's snooze window (snoozedUntil) is still open.
	public static bool IsSnoozed(TaskRecord task, DateTimeOffset now) =>
		task.SnoozedUntil is not null && Iso.TryParse(task.SnoozedUntil, out var until) && until > now;

	/// The inbox page's three groups, computed from the task tree.
	public sealed record Sections(List<TaskRecord> Suggested, List<TaskRecord> Mine, List<TaskRecord> Snoozed)
	{
		/// <summary>
		/// Snoozed rows are left out of the count, so the badge shows only what is waiting now.
		/// </summary>
		public int Count => Suggested.Count + Mine.Count;
		public IEnumerable<TaskRecord> Waiting => Suggested.Concat(Mine);
	}

	public static Sections Split(IEnumerable<TaskRecord> tasks, DateTimeOffset now)
	{
		// Deleted rows and rows with any other status never show up in any section.
		var inbox = tasks.Where(task => task.Status == TaskStatuses.Inbox && task.DeletedAt is null).ToList();
		var active = inbox.Where(task => !IsSnoozed(task, now)).ToList();
		// This is an ordinal comparison on the stored CreatedAt strings, negated so the newest
		// comes first. It is only chronological while every stamp shares one ISO format.
		static int Newest(TaskRecord a, TaskRecord b) => -string.CompareOrdinal(a.CreatedAt, b.CreatedAt);
		var suggested = active.Where(IsSuggestion).ToList();
		suggested.Sort(Newest);
		var mine = active.Where(task => !IsSuggestion(task)).ToList();
		mine.Sort(Newest);
		// Snoozed rows are ordered soonest-to-wake first, the reverse of the other two sections.
		var snoozed = inbox.Where(task => IsSnoozed(task, now)).OrderBy(task => Iso.Ms(task.SnoozedUntil)).ToList();
		return new(suggested, mine, snoozed);
	}

	public static int Count(IEnumerable<TaskRecord> tasks, DateTimeOffset now) => Split(tasks, now).Count;

	/// <summary>
	/// Clone keeps the caller's day untouched. Seconds and milliseconds are zeroed, so 9 gives
	/// exactly 09:00:00.000 local time.
	/// </summary>
	private static JsDate At(JsDate day, int hours, int minutes = 0) => day.Clone().SetHours(hours, minutes, 0, 0);
	/// <summary>
	/// SetDate accepts overflow, so a day number past the end of the month rolls into the next
	/// month.
	/// </summary>
	private static JsDate AddDays(JsDate day, int days) => day.Clone().SetDate(day.GetDate() + days);

	public sealed record SnoozeOption(string Key, string Label, DateTimeOffset Until);

	/// The resurface choices, most immediate first, each a concrete time — three
	/// hours from now while that is still before nine in the evening, then tomorrow
	/// at nine, this coming Saturday from Monday to Thursday, the next Monday.
	public static List<SnoozeOption> SnoozeOptions(DateTimeOffset now, TimeZoneInfo? zone = null)
	{
		var today = new JsDate(now, zone);
		var options = new List<SnoozeOption>();
		// This adds to the instant rather than the wall clock, so three hours stays three real
		// hours even across a clock change.
		var later = now.AddHours(3);
		// The 21:00 cutoff uses the local day. At 18:30 "later" would be 21:30 and is skipped; at
		// 17:59 it is offered.
		if (later < At(today, 21).Instant)
			options.Add(new SnoozeOption("later", "Later today", later));
		options.Add(new SnoozeOption("tomorrow", "Tomorrow morning", At(AddDays(today, 1), 9).Instant));
		// Days run 0 for Sunday through 6 for Saturday.
		var dow = today.GetDay();
		// Only Monday to Thursday offer "weekend", so the choice never lands on today or on a
		// Saturday that is only a day away. Thursday (4) gives 6 - 4 = 2 days.
		if (dow >= 1 && dow <= 4)
			options.Add(new SnoozeOption("weekend", "This weekend", At(AddDays(today, 6 - dow), 9).Instant));
		// Sunday (0) gives 8 % 7 = 1, and Tuesday (2) gives 6. Monday gives 0, which becomes 7
		// below so the choice always means a later Monday.
		var daysToMonday = (8 - dow) % 7;
		if (daysToMonday == 0)
			daysToMonday = 7;
		options.Add(new SnoozeOption("nextWeek", "Next week", At(AddDays(today, daysToMonday), 9).Instant));
		return options;
	}

	/// Park a suggestion until `until`: it sits in Snoozed and comes back to
	/// Suggested when its time does.
	public static TaskRecord Snooze(TaskRecord task, DateTimeOffset until, DateTimeOffset now) =>
		task with { SnoozedUntil = Iso.Format(until), UpdatedAt = Iso.Format(now) };

	/// <summary>
	/// Clearing SnoozedUntil returns the row to Suggested or Mine right away, without waiting for
	/// its time.
	/// </summary>
	public static TaskRecord Wake(TaskRecord task, DateTimeOffset now) =>
		task with { SnoozedUntil = null, UpdatedAt = Iso.Format(now) };

	/// Move a suggestion into the live lists — Next, or Scheduled when the task
	/// already carries a date — and stop snoozing it.
	public static TaskRecord Approve(TaskRecord task, DateTimeOffset now) => task with
	{
		Status = task.DueAt is not null || task.RemindAt is not null ? TaskStatuses.Scheduled : TaskStatuses.Next,
		SnoozedUntil = null,
		UpdatedAt = Iso.Format(now),
	};

	/// Sort an Inbox task: "someday" parks it in Someday, "next" sends it to Next
	/// (or Scheduled when it already carries a due date or reminder), anything else
	/// puts it in Next due by the end of today with no reminder. Snooze is cleared
	/// either way.
	public static TaskRecord SortCapture(TaskRecord task, string choice, DateTimeOffset now, TimeZoneInfo? zone = null) => choice switch
	{
		"someday" => task with { Status = TaskStatuses.Someday, SnoozedUntil = null, UpdatedAt = Iso.Format(now) },
		"next" => task with { Status = task.DueAt is not null || task.RemindAt is not null ? TaskStatuses.Scheduled : TaskStatuses.Next, SnoozedUntil = null, UpdatedAt = Iso.Format(now) },
		_ => task with { Status = TaskStatuses.Next, DueAt = At(new JsDate(now, zone), 23, 59).ToIsoString(), RemindAt = null, SnoozedUntil = null, UpdatedAt = Iso.Format(now) },
	};

	/// <summary>
	/// An empty or null reason gives an empty list. Blank parts from stray separators are dropped.
	/// </summary>
	public static List<string> ReasonParts(string? reason) =>
		(reason ?? "").Split(" + ").Select(part => part.Trim()).Where(part => part.Length > 0).ToList();

	/// How a mentions rule explains itself on a row ("mentions " and the person's name).
	public static string MentionReason(string personName) => "mentions " + personName.Trim();

	/// Collapse every run of whitespace to a single space and trim the ends — keeps the
	/// words of the source text in order while discarding its line breaks and indentation.
	[GeneratedRegex(@"\s+")]
	private static partial Regex Whitespace();

	/// The first `max` characters of a capture's body as plain text: newlines and
	/// runs of spaces collapse into a single space, and when there is more to it the
	/// cut is followed by "…" — taken at the last word boundary, but only when one
	/// does not throw away much of what is being kept.
	public static string MessageExcerpt(string? text, int max = MessageExcerptLength)
	{
		// Whitespace is collapsed before measuring, so newlines never count toward the limit.
		var flat = Whitespace().Replace(text ?? "", " ").Trim();
		if (flat.Length <= max)
			return flat;
		// One character is held back for the "…", so the result is never longer than max.
		var cut = flat[..(max - 1)];
		var boundary = cut.LastIndexOf(' ');
		// The cut only backs up to a space if more than 60% of max survives. With 280 the space
		// must sit past index 168, otherwise the word is cut mid-way.
		return (boundary > max * 0.6 ? cut[..boundary] : cut).TrimEnd() + "…";
	}

	/// A Gmail row's details ending in a "From …" header block and the closing line
	/// "Open Gmail to read the (full) message." count as a finished excerpt.
	[GeneratedRegex(@"(^|\n\n)From [^\n]*(?:\n\n[\s\S]*?)?(?:\n\n)?Open Gmail to read (?:the full message|the message)\.\s*$")]
	private static partial Regex GmailExcerpt();
	/// <summary>
	/// Only rows sourced from Gmail qualify, even if another row's details end with the same block.
	/// </summary>
	public static bool HasMessageExcerpt(TaskRecord task) => Source(task.Source) == Gmail && GmailExcerpt().IsMatch(task.Details ?? "");

	/// The same details with that excerpt block and closing line stripped back off,
	/// and this version's updatedAt stamp.
	public static TaskRecord WithoutMessageExcerpt(TaskRecord task, DateTimeOffset now) =>
		task with { Details = GmailExcerpt().Replace(task.Details ?? "", "", 1).Trim(), UpdatedAt = Iso.Format(now) };

	/// A note carrying an Inbox capture forward, exactly as the card read: its own
	/// title and body, a source naming where it came from ("Gmail" for email,
	/// "Quick capture" when there was none, the task's own source otherwise), and
	/// no pin.
	public static NoteRecord NoteFromTask(TaskRecord task, string id, DateTimeOffset now)
	{
		// This note is given fresh created and updated stamps rather than the task's own.
		return new NoteRecord
		{
			Id = id,
			Title = task.Title.Trim(),
			Body = (task.Details ?? "").Trim(),
			Source = Source(task.Source) == Gmail ? "Gmail" : (string.IsNullOrEmpty(task.Source) ? "Quick capture" : task.Source),
			PinnedAt = null,
			CreatedAt = Iso.Format(now),
			UpdatedAt = Iso.Format(now),
			DeletedAt = null,
		};
	}

	/// Pinned notes come first (newest pin first), then unpinned, newest update first.
	/// Returns a sorted copy (the record list the caller passes stays untouched).
	public static List<NoteRecord> SortNotes(IEnumerable<NoteRecord> notes)
	{
		var sorted = notes.ToList();
		sorted.Sort(static (a, b) =>
		{
			var pinnedA = a.PinnedAt is not null;
			var pinnedB = b.PinnedAt is not null;
			if (pinnedA != pinnedB)
				return pinnedA ? -1 : 1;
			// Both pins are compared as ordinal strings, which gives newest first only while they
			// share one ISO format.
			if (pinnedA && pinnedB && a.PinnedAt != b.PinnedAt)
				return -string.CompareOrdinal(a.PinnedAt, b.PinnedAt);
			return -string.CompareOrdinal(a.UpdatedAt, b.UpdatedAt);
		});
		return sorted;
	}

	/// Lowercase and strip combining marks, so "Κάτωψη σοφίτας" becomes
	/// "κατωψη σοφιτας" whichever accent or case the search box and the note
	/// itself happened to use. A dotless 'ı' folds to 'i'.
	public static string Fold(string? value)
	{
		// The "en" culture is used so the current culture cannot change lowercasing, for example
		// Turkish dotted I. FormD splits accents off so the loop can drop them.
		var decomposed = (value ?? "").ToLower(CultureInfo.GetCultureInfo("en")).Normalize(NormalizationForm.FormD);
		var builder = new StringBuilder(decomposed.Length);
		foreach (var ch in decomposed)
			if (ch < '\u0300' || ch > '\u036F')
				builder.Append(ch == '\u0131' ? 'i' : ch);
		return builder.ToString();
	}

	/// Case- and accent-insensitive search across a note's title and body: every
	/// word in the query has to appear somewhere in the note, in either field.
	public static List<NoteRecord> FilterNotes(IEnumerable<NoteRecord> notes, string? query)
	{
		// A null or all-space query folds to no words, and then every note is returned.
		var words = Whitespace().Split(Fold(query)).Where(word => word.Length > 0).ToList();
		if (words.Count == 0)
			return notes.ToList();
		return notes.Where(note =>
		{
			// The newline keeps a word from matching across the point where title and body join.
			var haystack = Fold(note.Title + "\n" + note.Body);
			return words.All(word => haystack.Contains(word, StringComparison.Ordinal));
		}).ToList();
	}

	/// Every note in `synced` comes first, then each note from `older` whose id
	/// `synced` does not already hold.
	public static List<NoteRecord> MergeNotes(IEnumerable<NoteRecord> synced, IEnumerable<NoteRecord> older)
	{
		var merged = synced.ToList();
		var seen = merged.Select(static note => note.Id).ToHashSet();
		// A duplicate id inside `older` itself is still added twice, since `seen` only holds the
		// synced ids.
		merged.AddRange(older.Where(note => !seen.Contains(note.Id)));
		return merged;
	}

	/// Joins a reason's parts with " · ", each run through `translate`; a mentions
	/// part translates its label and keeps the name as written.
	public static string DescribeReason(string? reason, Func<string, string> translate) =>
		string.Join(" · ", ReasonParts(reason).Select(part =>
			part.StartsWith("mentions ", StringComparison.Ordinal) ? translate("Mentions") + " " + part["mentions ".Length..] : translate(part)));
}
