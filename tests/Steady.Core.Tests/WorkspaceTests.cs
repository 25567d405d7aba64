/*
 * Exercises Workspace against a stub server started fresh per test, with a Switchboard in the
 * client's handler chain. The Switchboard simulates outages, refused or retryable action posts,
 * and requests held in flight. The tests cover loading and undo, offline queuing under an
 * idempotency key, refused changes kept as failures, retry backoff, signing out or switching user
 * mid-sync, and forgetting the local copy. OpenAsync returns the workspace opened but not yet
 * synced, and each test disposes its server with await using.
 */
using System.Net;
using Tasks = System.Threading.Tasks.Task;
using Steady.Core.Logic;
using Steady.Core.Models;
using Steady.Core.Sync;

namespace Steady.Core.Tests;

public class WorkspaceTests
{
    /// <summary>
    /// Captured once for the class, so every task the helper builds shares one now.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Parses the text as typed capture in UTC. Timing words are lifted out of the title, so the
    /// plumber task keeps only its first words.
    /// </summary>
    private static TaskRecord Task(string title) => CaptureParse.TaskFrom(title, SteadyState.Empty, "typed", Now, TimeZoneInfo.Utc);

    private static async Task<(StandIn Server, Workspace Workspace, Switchboard Switchboard, MemoryStore Store, string UserId)> OpenAsync()
    {
        var server = await StandIn.StartAsync();
        var switchboard = new Switchboard();
        var (_, workspace, store) = await server.WorkspaceAsync(switchboard);
        return (server, workspace, switchboard, store, workspace.UserId);
    }

    [Fact]
    public async Task Open_Sync_Perform_AndUndo()
    {
        var (server, workspace, _, store, userId) = await OpenAsync();
        await using var _server = server;
        Assert.False(workspace.Loaded);
        // The store held no snapshot yet, so the workspace shows the shared empty state until a
        // sync.
        Assert.Same(SteadyState.Empty, workspace.State);

        await workspace.SyncAsync();
        Assert.True(workspace.Loaded);
        Assert.Equal(SyncStatus.UpToDate, workspace.Status);

        // Online, the change goes straight through. It is not queued, an undo id comes back, and
        // the saved snapshot is the very State instance.
        var saved = await workspace.PerformAsync(Actions.TaskSave(Task("call the plumber tomorrow at 9")));
        Assert.True(saved.Ok);
        Assert.False(saved.Queued);
        Assert.NotNull(saved.UndoEventId);
        Assert.Equal("call the plumber", Assert.Single(workspace.State.Tasks).Title);
        Assert.Same(workspace.State, store.Snapshots[userId]);

        // Undo puts its own activity entry first and marks the entry below it with UndoneAt. The
        // undo itself offers nothing further to undo.
        var undone = await workspace.PerformAsync(Actions.ActivityUndo(saved.UndoEventId!));
        Assert.True(undone.Ok);
        Assert.Null(undone.UndoEventId);
        Assert.Empty(workspace.State.Tasks);
        Assert.Equal("action.undo", workspace.State.Activity[0].Action);
        Assert.NotNull(workspace.State.Activity[1].UndoneAt);

        // A saved copy opens loaded, before any sync.
        var reopened = new Workspace(server.Api(store), store);
        reopened.Open(userId);
        Assert.True(reopened.Loaded);
        Assert.Equal(workspace.State.Activity.Count, reopened.State.Activity.Count);
    }

    [Fact]
    public async Task Offline_ChangeIsQueued_ThenSentUnderItsKey()
    {
        var (server, workspace, switchboard, _, _) = await OpenAsync();
        await using var _server = server;
        // With every request throwing, the change is applied locally and queued instead of
        // failing.
        switchboard.Offline = true;

        var result = await workspace.PerformAsync(Actions.TaskSave(Task("buy milk")));
        Assert.True(result.Ok);
        Assert.True(result.Queued);
        Assert.Equal(SyncStatus.Offline, workspace.Status);
        Assert.Equal("buy milk", Assert.Single(workspace.State.Tasks).Title);
        // The key is kept to check later that the server recorded the change under it.
        var key = Assert.Single(workspace.Pending).IdempotencyKey;

        await workspace.SyncAsync();
        Assert.Equal(SyncStatus.Offline, workspace.Status);
        Assert.Single(workspace.Pending);

        switchboard.Offline = false;
        await workspace.SyncAsync();
        Assert.Empty(workspace.Pending);
        Assert.Equal(SyncStatus.UpToDate, workspace.Status);
        Assert.Equal("buy milk", Assert.Single(workspace.State.Tasks).Title);
        // Locked like the other reads of the server's store.
        lock (server.Store)
            Assert.Contains(key, server.Store.Accounts.Single(a => a.Username == StandIn.Plain).Mutations.Keys);
    }

    [Fact]
    public async Task RefusedChange_IsKeptAsAFailure_ToRetryOrDiscard()
    {
        var (server, workspace, switchboard, _, _) = await OpenAsync();
        await using var _server = server;
        switchboard.Offline = true;
        await workspace.PerformAsync(Actions.TaskSave(Task("first")));
        await workspace.PerformAsync(Actions.TaskSave(Task("second")));
        Assert.Equal(2, workspace.Pending.Count);

        switchboard.Offline = false;
        // Only action posts are refused; state pulls still reach the server, and both changes move
        // from Pending to Failures.
        switchboard.ActionStatus = HttpStatusCode.BadRequest;
        await workspace.SyncAsync();
        Assert.Empty(workspace.Pending);
        Assert.Equal(2, workspace.Failures.Count);
        // Neither reached the server, so the adopted state holds neither.
        Assert.Empty(workspace.State.Tasks);

        switchboard.ActionStatus = null;
        // Retrying sends the first change again, now accepted. Discarding the second drops it
        // without touching the state.
        await workspace.RetryFailureAsync(workspace.Failures[0].Id);
        Assert.Equal("first", Assert.Single(workspace.State.Tasks).Title);
        await workspace.DiscardFailureAsync(Assert.Single(workspace.Failures).Id);
        Assert.Empty(workspace.Failures);
        Assert.Single(workspace.State.Tasks);
    }

    [Fact]
    public async Task RetryableFailure_BacksOff_UntilSyncNow()
    {
        var (server, workspace, switchboard, _, _) = await OpenAsync();
        await using var _server = server;
        // A 503 counts as retryable: the change stays queued and the status is Waiting rather than
        // failed.
        switchboard.ActionStatus = HttpStatusCode.ServiceUnavailable;

        var result = await workspace.PerformAsync(Actions.TaskSave(Task("file taxes")));
        Assert.True(result.Queued);
        Assert.Equal(SyncStatus.Waiting, workspace.Status);

        await workspace.SyncAsync();
        var queued = Assert.Single(workspace.Pending);
        Assert.Equal(1, queued.Attempts);
        // After the sync, one attempt is recorded and the next is pushed more than ten seconds
        // out.
        Assert.True(Iso.Parse(queued.NextAttemptAt) > DateTimeOffset.UtcNow.AddSeconds(10));

        // Backed off: the next sync doesn't send it.
        switchboard.ActionStatus = null;
        // The counter is read first so the next sync can be shown to send exactly one request.
        var sent = switchboard.Sent;
        await workspace.SyncAsync();
        Assert.Single(workspace.Pending);
        Assert.Equal(sent + 1, switchboard.Sent); // only the state pull

        // SyncNowAsync ignores the backoff and sends the queued change at once.
        await workspace.SyncNowAsync();
        Assert.Empty(workspace.Pending);
        Assert.Equal("file taxes", Assert.Single(workspace.State.Tasks).Title);
    }

    [Fact]
    public async Task SignOutOrSwitch_WaitsForTheRequestInFlight()
    {
        var (server, workspace, switchboard, store, userId) = await OpenAsync();
        await using var _server = server;
        switchboard.Offline = true;
        await workspace.PerformAsync(Actions.TaskSave(Task("pay rent")));
        switchboard.Offline = false;

        // Runs the step while a sync's first request is held, then lets the request through.
        async Tasks WhileSyncIsHeld(Action step)
        {
            // Holding starts before the sync, and awaiting held ensures a request is in flight
            // before the step begins.
            var held = switchboard.HoldRequests();
            var sync = workspace.SyncAsync();
            await held;
            var run = Tasks.Run(step);
            // Time for the step to run ahead of the request, if nothing makes it wait.
            await Tasks.WhenAny(run, Tasks.Delay(300));
            switchboard.Release();
            await Tasks.WhenAll(sync, run);
        }

        // Signing out while the queued change is being sent: it gets through, and no copy is left.
        await WhileSyncIsHeld(workspace.ForgetLocalCopy);
        Assert.Empty(workspace.State.Tasks);
        Assert.False(store.Snapshots.ContainsKey(userId));

        // Switching user while the state is being pulled: the pull is saved for its own user only.
        workspace.Open(userId);
        await WhileSyncIsHeld(() => workspace.Open("someone-else"));
        Assert.Equal("pay rent", Assert.Single(store.Snapshots[userId].Tasks).Title);
        Assert.False(store.Snapshots.ContainsKey("someone-else"));
        Assert.Empty(workspace.State.Tasks);
    }

    [Fact]
    public async Task ForgetLocalCopy_RemovesTheSavedCopy()
    {
        var (server, workspace, _, store, userId) = await OpenAsync();
        await using var _server = server;
        await workspace.PerformAsync(Actions.TaskSave(Task("water plants")));
        Assert.True(store.Snapshots.ContainsKey(userId));

        // Besides removing the snapshot, forgetting closes the workspace: no user, not loaded, and
        // a later change comes back not Ok.
        workspace.ForgetLocalCopy();
        Assert.False(store.Snapshots.ContainsKey(userId));
        Assert.Equal("", workspace.UserId);
        Assert.False(workspace.Loaded);
        Assert.False((await workspace.PerformAsync(Actions.TaskSave(Task("x")))).Ok);
    }
}
