using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

/// <summary>
/// Each text setting falls back to its own default on null, so a JSON null acts like a missing
/// value rather than clearing it.
/// </summary>
public sealed record AppSettings
{
    public bool SimpleMode { get; init; }
    public string Language { get; init => field = value ?? "system"; } = "system";
    public string Currency { get; init => field = value ?? "auto"; } = "auto";
    public string Theme    { get; init => field = value ?? "system"; } = "system";
    public string AccentTheme { get; init => field = value ?? "forest"; } = "forest";

    public bool FocusMode { get; init; }
    /// <summary>
    /// Null means focus has no end time; a value is parsed only in IsQuiet.
    /// </summary>
    public string? FocusUntil { get; init; }

    /// <summary>Default "remind me to finish" snooze, for the Snooze button on the Now card.</summary>
    public int DefaultSnoozeMinutes { get; init; } = 60;

    /// <summary>How the app's AI narrates — "gentle" cares about accountability, "firm" won't let
    /// you cancel on your future self, "data" is purely numbers/feedback. Read by the API's
    /// coaching prompts; set here (the user's own settings) or via Alexa ("set my coaching style…").</summary>
    public string CoachingStyle { get; init => field = value ?? "gentle"; } = "gentle";

    /// <summary>
    /// Defaults to true, so settings saved without this field keep tips on.
    /// </summary>
    public bool TipsEnabled { get; init; } = true;

    /// <summary>How many tasks "Your Day" picks for you when you don't set your own day plan.</summary>
    public int DailyTaskLimit { get; init; } = 5;

    /// <summary>Length of a Focus-mode block, used by Focus mode and the Pomodoro timer.</summary>
    public int FocusLengthMinutes { get; init; } = 25;

    /// <summary>Whether the timely daily "your top task is now due" alerts should fire — off keeps the AI quiet.</summary>
    public bool RoutineAlertsEnabled { get; init; }

    /// <summary>Whether the service should email the user when it has extracted AI review tasks from that user's inbox.</summary>
    public bool AiEmailExtraction { get; init; } = false;

    /// <summary>Named task views ("unscheduled housework", "front-porch chores") that power the vault's own APIs —
    /// today the local bridge's <c>list.views</c> tool. Stored vault-side (not in the app's <c>localStorage</c>):
    /// a client's own per-device view copy isn't guaranteed to reach the vault on every platform, so a view it
    /// saved locally wouldn't be readable over the bridge; the vault only picks a vault-side list up from an
    /// explicit <c>POST /api/settings</c> save from the owning user's session. Only serialized when non-null, so
    /// every other save request and every export stays unchanged.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SavedTaskView>? SavedViews { get; init; }

    /// <summary>
    /// Holds JSON properties this record doesn't declare, so saving settings doesn't drop fields
    /// written by other clients.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }

    /// <summary>True when Focus mode is on and (no end time given, or the end time is still in the future).</summary>
    public bool IsQuiet(DateTimeOffset now) =>
        FocusMode && (FocusUntil is null || (Iso.TryParse(FocusUntil, out var end) && end > now));
}
