// One short tour of Steady.Core against a Life Anchor server (the stand-in in stubs/LifeAnchor):
// sign in, sync, capture each text as a task, then show the inbox, the recommendation and the
// week ahead.
//   dotnet run example/Example.cs -- http://127.0.0.1:5080 ada steady-ada-1 "call the dentist tomorrow at 9"
#:project ../src/Steady.Core.csproj
#:property PublishAot=false
using Steady.Core.Api;
using Steady.Core.Logic;
using Steady.Core.Models;
using Steady.Core.Sync;

// Signs in with a password, then opens and syncs the workspace for that user, saves each text as a
// task, and prints views computed from workspace.State. The one MemoryStore is handed to both
// SteadyApi and Workspace, so session, snapshot and queue live in a single object for this run.
// Exit code 2 means fewer than four arguments, 1 a sign-in needing a code or one of the caught
// errors, and 0 success.
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: dotnet run example/Example.cs -- <server url> <identifier> <password> \"<text>\" [\"<text>\" …]");
    return 2;
}

var store = new MemoryStore();
using var api = new SteadyApi(new Uri(args[0]), store, "Steady.Example/1.0");
try
{
    // Any result other than SignedIn ends the run with 1; only the signed-in case carries the
    // Session whose user id opens the workspace.
    if (await api.LoginAsync(args[1], args[2]) is not LoginResult.SignedIn signedIn)
    {
        Console.Error.WriteLine("This account asks for a sign-in code; the example signs in with a password only.");
        return 1;
    }
    var workspace = new Workspace(api, store);
    workspace.Open(signedIn.Session.User.Id);
    await workspace.SyncAsync();
    // A sync that doesn't end UpToDate becomes an InvalidOperationException carrying LastError,
    // which the catch below turns into exit code 1.
    if (workspace.Status != SyncStatus.UpToDate) throw new InvalidOperationException(workspace.LastError);

    var zone = TimeZoneInfo.Local;
    // Texts keep command-line order, args[3] first and then args[4] onward; with exactly four
    // arguments args[4..] is empty, so one task is captured.
    foreach (var text in args[4..].Prepend(args[3]))
    {
        var task = CaptureParse.TaskFrom(text, workspace.State, "Quick capture", DateTimeOffset.Now, zone);
        var saved = await workspace.PerformAsync(Actions.TaskSave(task));
        // A refused save prints its error, and the loop goes on to the next text.
        Console.WriteLine(saved.Ok ? $"Saved: {task.Title} ({task.Area}, {task.Priority}{(task.DueAt is null ? "" : ", due " + task.DueAt)})" : $"Not saved: {saved.Error}");
    }

    var now = DateTimeOffset.Now;
    var inbox = InboxQueue.Split(workspace.State.Tasks, now);
    foreach (var (name, tasks) in new[] { ("Suggested", inbox.Suggested), ("Mine", inbox.Mine), ("Snoozed", inbox.Snoozed) })
        Console.WriteLine($"{name}: {(tasks.Count == 0 ? "—" : string.Join("; ", tasks.Select(t => t.Title)))}");

    var open = Planning.OpenTasks(workspace.State);
    if (Planning.Recommended(open, inbox.Waiting.ToList(), now) is { } next)
    {
        var (quality, second) = Planning.Reason(next, workspace.State.Settings.FocusLengthMinutes, now);
        var minutes = workspace.State.Settings.FocusLengthMinutes.ToString();
        // Any {minutes} placeholder in either reason is replaced by the focus length; a null
        // second interpolates as nothing, and TrimEnd removes the space left before it.
        Console.WriteLine($"Next: {next.Title} — {quality.Replace("{minutes}", minutes)} {second?.Replace("{minutes}", minutes)}".TrimEnd());
    }

    Console.WriteLine("Coming up in the next seven days:");
    // Covers now to seven days on, printed in local time; a reminder of any other kind prints with
    // an empty label.
    foreach (var reminder in Reminders.Upcoming(workspace.State.Tasks, workspace.State.Routines, now, now.AddDays(7), zone))
        Console.WriteLine($"  {reminder.At.ToLocalTime():ddd d MMM HH:mm}  {reminder switch
        {
            Reminders.TaskReminder t => t.Task.Title,
            Reminders.RoutineReminder r => r.Routine.Name,
            _ => "",
        }}");
    return 0;
}
catch (Exception e) when (e is ApiException or OfflineException or SessionExpiredException or InvalidOperationException)
{
    // Only these four exception types become exit code 1; any other propagates.
    Console.Error.WriteLine(e.Message);
    return 1;
}

/// The smallest place to keep a session and a workspace copy: memory, for this one run.
sealed class MemoryStore : ISessionStore, IWorkspaceStorage
{
    private Session? _session;
    private string _device = "";
    private SteadyState? _snapshot;
    private List<QueuedAction> _queue = [];
    private List<SyncFailure> _failures = [];

    public Session? Load() => _session;
    public void Save(Session session) => _session = session;
    public void Clear() => _session = null;
    public string LoadDeviceToken() => _device;
    public void SaveDeviceToken(string token) => _device = token;
    public SteadyState? LoadSnapshot(string userId) => _snapshot;
    public void SaveSnapshot(string userId, SteadyState state) => _snapshot = state;
    /// <summary>
    /// Loads and saves copy the lists, so changing a returned or passed list doesn't alter what is
    /// kept.
    /// </summary>
    public List<QueuedAction> LoadQueue(string userId) => [.. _queue];
    public void SaveQueue(string userId, IReadOnlyList<QueuedAction> queue) => _queue = [.. queue];
    public List<SyncFailure> LoadFailures(string userId) => [.. _failures];
    public void SaveFailures(string userId, IReadOnlyList<SyncFailure> failures) => _failures = [.. failures];
    /// <summary>
    /// One slot serves every userId; Forget empties snapshot, queue and failures but keeps the
    /// session and device token.
    /// </summary>
    public void Forget(string userId) => (_snapshot, _queue, _failures) = (null, [], []);
}
