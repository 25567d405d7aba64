/*
 * Defines the fixed string vocabularies for task area, status, priority and repeat rule, plus the
 * serializable TaskStep and TaskRecord records. Each non-nullable string property and Steps has an
 * init accessor that replaces null with a default, so a JSON null ends up the same as an omitted
 * property. Extension-data dictionaries keep unrecognized JSON properties on the record.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

public static class TaskAreas
{
    public const string Work = "work";
    public const string Home = "home";
    public const string Meals = "meals";
    public const string Personal = "personal";
    public static readonly string[] All = [Work, Home, Meals, Personal];
}

public static class TaskStatuses
{
    public const string Inbox = "inbox";
    public const string Next = "next";
    public const string Scheduled = "scheduled";
    public const string Waiting = "waiting";
    public const string Someday = "someday";
    public const string Done = "done";
    public static readonly string[] All = [Inbox, Next, Scheduled, Waiting, Someday, Done];
}

public static class TaskPriorities
{
    public const string Low = "low";
    public const string Normal = "normal";
    public const string High = "high";
    public const string Urgent = "urgent";
    public static readonly string[] All = [Low, Normal, High, Urgent];

    /// <summary>
    /// Maps a priority to an ordinal from 0 to 3. The match is exact and case-sensitive, so
    /// "URGENT", null or any unknown string falls to the discard and weighs 1, the same as Normal.
    /// </summary>
    public static int Weight(string priority) => priority switch
    {
        Low => 0,
        Normal => 1,
        High => 2,
        Urgent => 3,
        _ => 1,
    };
}

public static class RepeatRules
{
    public const string None = "none";
    public const string Daily = "daily";
    public const string Weekdays = "weekdays";
    public const string Weekends = "weekends";
    public const string Weekly = "weekly";
    /// <summary>
    /// Lists only the four repeating rules and leaves out None.
    /// </summary>
    public static readonly string[] Repeating = [Daily, Weekdays, Weekends, Weekly];
}

public sealed record TaskStep
{
    /// <summary>
    /// The init accessor turns a null into "", so Id and Text are never null after construction or
    /// deserialization.
    /// </summary>
    public string Id { get; init => field = value ?? ""; } = "";
    public string Text { get; init => field = value ?? ""; } = "";
    public bool Done { get; init; }

    /// <summary>
    /// System.Text.Json puts any property with no matching member into this dictionary and writes
    /// it back on serialization, so unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record TaskRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Title { get; init => field = value ?? ""; } = "";
    public string Details { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// A null Area becomes Work, the same as when the property is missing; Status and Priority fall
    /// back to their defaults the same way.
    /// </summary>
    public string Area { get; init => field = value ?? TaskAreas.Work; } = TaskAreas.Work;
    public string Status { get; init => field = value ?? TaskStatuses.Inbox; } = TaskStatuses.Inbox;
    public string Priority { get; init => field = value ?? TaskPriorities.Normal; } = TaskPriorities.Normal;
    public string? DueAt { get; init; }
    public string? RemindAt { get; init; }
    public string Person { get; init => field = value ?? ""; } = "";
    public string Project { get; init => field = value ?? ""; } = "";
    public string Source { get; init => field = value ?? ""; } = "";
    public int DurationMinutes { get; init; } = 10;
    public string RepeatRule { get; init => field = value ?? RepeatRules.None; } = RepeatRules.None;
    public string RecurrenceParentId { get; init => field = value ?? ""; } = "";
    /// <summary>Lifecycle-bound start day (YYYY-MM-DD local), inclusive. Empty/null = unbounded.</summary>
    public string? RepeatStartAt { get; init; }
    /// <summary>Lifecycle-bound end day (YYYY-MM-DD local), inclusive. Empty/null = unbounded.</summary>
    public string? RepeatEndAt { get; init; }
    public string? PinnedAt { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? CompletedAt { get; init; }
    public string? DeletedAt { get; init; }
    /// <summary>
    /// A null list becomes a new empty one. Record equality compares this list by reference, and a
    /// with-expression copy shares the same list instance.
    /// </summary>
    public List<TaskStep> Steps { get; init => field = value ?? new List<TaskStep>(); } = [];

    /// <summary>Local-only; present when carried in captured-task context. Stripped from patches.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaptureReason { get; init; }
    public string? SnoozedUntil { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>
    /// IsDone and IsRepeating are computed and JsonIgnore keeps them out of JSON.
    /// </summary>
    [JsonIgnore] public bool IsDone => Status == TaskStatuses.Done;
    /// <summary>
    /// Any rule other than "" or "none" counts as repeating, including strings not in RepeatRules.
    /// </summary>
    [JsonIgnore] public bool IsRepeating => !string.IsNullOrEmpty(RepeatRule) && RepeatRule != RepeatRules.None;
}
