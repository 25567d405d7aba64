using System.Text.Json.Nodes;
using Steady.Core.Api;
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Sync;

/// <summary>One queued mutation. <c>NextAttemptAt</c> is an ISO instant, or <c>null</c> to
/// retry now.</summary>
public sealed record QueuedAction
{
    public string Id { get; init; } = "";
    public JsonObject Action { get; init; } = new JsonObject();
    public string IdempotencyKey { get; init; } = "";
    public string QueuedAt { get; init; } = "";
    public int Attempts { get; init; }
    public string? NextAttemptAt { get; init; }
}

/// <summary>A queued change the server rejected, kept so its text is not lost.</summary>
public sealed record SyncFailure
{
    public string Id { get; init; } = "";
    public QueuedAction Queued { get; init; } = new QueuedAction();
    public string Message { get; init; } = "";
    public string Code { get; init; } = "";
    public string FailedAt { get; init; } = "";
}

/// <summary>What happened to a change, reported to the caller that made it so it can offer an
/// undo and show an error. <c>UndoEventId</c> names the activity-log entry an undo would revert,
/// and is only set once the server has said so — a queued change has no such entry until it
/// reaches the server, so there is nothing to revert yet.</summary>
public sealed record PerformResult(bool Ok, bool Queued, string? Error, string? UndoEventId)
{
    public static PerformResult Failed(string message) => new(false, false, message, null);
}

/// <summary>
/// The app's single source of truth. Every screen reads <c>State</c>; every change goes through
/// <c>PerformAsync</c>, which asks the server to agree, or, when it cannot reach it or other
/// changes are still waiting, applies the change to the loaded copy at once and queues it. A
/// queued change is replayed, under the same idempotency key, until it gets through; one the
/// server refuses is kept as a failure, its text intact, for the person to retry or discard.
///
/// The local copy and the queue are persisted through <see cref="IWorkspaceStorage"/> whenever
/// they change, so the last state reloads when there is no connection.
/// </summary>
public sealed class Workspace
{
    /// <summary>Attempts before a queued change is set aside as a failure rather than retried
    /// forever.</summary>
    public const int MaxServerRetries = 5;

    public SyncStatus Status { get; private set; }
    public string? LastError { get; private set; }
    public DateTimeOffset? LastSyncedAt { get; private set; }
    public string UserId { get; private set; } = "";
    public SteadyState State { get; private set; } = SteadyState.Empty;
    public IReadOnlyList<QueuedAction> Pending => _queue;
    public IReadOnlyList<SyncFailure> Failures => _failures;
    public bool Loaded { get; private set; }

    /// <summary>Raised whenever the observable state changes.</summary>
    public event Action? Changed;

    private readonly SteadyApi _api;
    private readonly IWorkspaceStorage _storage;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private List<QueuedAction> _queue = new();
    private List<SyncFailure> _failures = new();
    private long _revision;

    public Workspace(SteadyApi api, IWorkspaceStorage storage, TimeProvider? clock = null)
    {
        _api = api;
        _storage = storage;
        _clock = clock ?? TimeProvider.System;
    }

    private DateTimeOffset Now => _clock.GetUtcNow();

    // === Loading & saving ===

    /// <summary>Load a user's offline copy so the app has something to show before the first sync.</summary>
    public void Open(string userId)
    {
        // Waits for a sync or change still in flight, so its answer lands under the user it was
        // made for and not over the newly opened copy.
        _gate.Wait();
        try
        {
            UserId = userId;
            State = _storage.LoadSnapshot(userId) ?? SteadyState.Empty;
            _queue = _storage.LoadQueue(userId);
            _failures = _storage.LoadFailures(userId);
            // Loaded compares against the shared Empty instance, so a snapshot that was saved but
            // is empty still counts as loaded.
            Loaded = State != SteadyState.Empty;
            // Status is not Offline on open; the next sync finds that out.
            Status = _queue.Count > 0 ? SyncStatus.Waiting : SyncStatus.UpToDate;
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>Forget who is signed in and put the app back to an empty, unloaded state.</summary>
    public void Close()
    {
        // As in Open: a sync or change in flight finishes first, rather than removing from the
        // emptied queue or putting the signed-out user's state back.
        _gate.Wait();
        try
        {
            UserId = "";
            State = SteadyState.Empty;
            _queue = new();
            _failures = new();
            Loaded = false;
            Status = SyncStatus.UpToDate;
        }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>
    /// Throw away this device's copy of the workspace — its saved snapshot, queued changes and
    /// set-aside failures — and return to the empty state. Unlike <see cref="Close"/>, which leaves a
    /// copy on disk for the next launch to offer, this removes it for good, for "use this device
    /// without an account" and sign-out-from-this-device.
    /// </summary>
    public void ForgetLocalCopy()
    {
        // Closed first, so a sync or change in flight has saved what it will before the copy is
        // removed. With nobody signed in there is no per-user storage to remove, only in-memory
        // state to reset.
        var userId = UserId;
        Close();
        if (userId.Length > 0) _storage.Forget(userId);
    }

    private void SetStatus(SyncStatus status, string? error = null)
    {
        Status = status;
        LastError = error;
        Changed?.Invoke();
    }

    private void Persist()
    {
        // With no signed-in user nothing is written, so a change made after Close is never saved.
        if (UserId.Length == 0) return;
        _storage.SaveSnapshot(UserId, State);
        _storage.SaveQueue(UserId, _queue);
        _storage.SaveFailures(UserId, _failures);
    }

    /// <summary>The server's copy with anything still queued replayed over the top, so a change is
    /// never lost by adopting it.</summary>
    private SteadyState Rebase(SteadyState server)
    {
        var current = server;
        foreach (var queued in _queue)
            current = LocalApply.Apply(current, queued.Action, Now) ?? current;
        return current;
    }

    /// <summary>Pull the server's state, replaying anything queued over the top. A server that is
    /// unreachable just reports <c>Offline</c> and keeps the copy already loaded.</summary>
    public async Task SyncAsync(CancellationToken cancel = default)
    {
        if (UserId.Length == 0) return;
        await _gate.WaitAsync(cancel);
        try
        {
            await FlushLockedAsync(cancel);
            // The revision is captured after the flush because the flush bumps it itself.
            var revision = _revision;
            var envelope = await _api.GetStateAsync(cancel);
            // A change made while the request was in flight has already been applied to the copy;
            // adopting this response would throw it away until it is queued and replayed.
            if (revision != _revision) return;
            State = Rebase(envelope.State);
            Loaded = true;
            LastSyncedAt = Now;
            Persist();
            SetStatus(_queue.Count > 0 ? SyncStatus.Waiting : SyncStatus.UpToDate);
        }
        catch (OfflineException ex) { SetStatus(SyncStatus.Offline, ex.Message); }
        catch (SessionExpiredException ex) { SetStatus(SyncStatus.SessionExpired, ex.Message); }
        catch (ApiException ex) { SetStatus(SyncStatus.Error, ex.Message); }
        finally { _gate.Release(); }
    }

    /// <summary>Send queued changes in order. A retryable server failure backs the item off and
    /// ends the pass, setting it aside once it has been tried too often; anything else is set aside
    /// as a failure at once so later changes are not blocked.</summary>
    private async Task FlushLockedAsync(CancellationToken cancel)
    {
        while (_queue.Count > 0)
        {
            var queued = _queue[0];
            // Only the head of the queue is checked, so a backed-off first item holds back
            // everything behind it and keeps changes in order. An unparsable NextAttemptAt counts
            // as due now.
            if (queued.NextAttemptAt is { } at && Iso.TryParse(at, out var due) && due > Now) return;

            try
            {
                var envelope = await _api.PostActionAsync(queued.Action, queued.IdempotencyKey, cancel);
                _queue.RemoveAt(0);
                // Bumping the revision makes a SyncAsync already waiting on GetStateAsync drop its
                // response, which predates this change.
                _revision++;
                // Rebase, not plain adoption: the posted item is already removed, so only the
                // changes still queued are replayed over the server's answer.
                State = Rebase(envelope.State);
                LastSyncedAt = Now;
                Persist();
                Changed?.Invoke();
            }
            catch (ApiException ex) when (ex.IsRetryable)
            {
                var attempts = queued.Attempts + 1;
                if (attempts >= MaxServerRetries)
                {
                    _queue.RemoveAt(0);
                    // Attempts is recorded as it was at the last try, so a set-aside item shows
                    // how often it was tried.
                    _failures.Add(Failure(queued with { Attempts = attempts }, ex));
                }
                else
                {
                    // Back-off doubles per attempt from 15 s and is capped at 5 minutes: attempt 1
                    // waits 15 s, 2 waits 30 s, 3 waits 60 s, 4 waits 120 s; the fifth attempt
                    // sets the change aside instead of waiting.
                    var delay = TimeSpan.FromMilliseconds(Math.Min(300000d, 15000d * Math.Pow(2d, Math.Max(0, attempts - 1))));
                    _queue[0] = queued with { Attempts = attempts, NextAttemptAt = Iso.Format(Now + delay) };
                }
                Persist();
                Changed?.Invoke();
                // A retryable failure ends the pass so later changes are not sent ahead of this
                // one. The exception filter sends non-retryable errors to the next handler, which
                // keeps the loop going.
                break;
            }
            catch (ApiException ex)
            {
                // A refused change is set aside and the loop moves on, so one bad change cannot
                // block the rest of the queue.
                _queue.RemoveAt(0);
                _failures.Add(Failure(queued, ex));
                Persist();
                Changed?.Invoke();
            }
        }
    }

    private SyncFailure Failure(QueuedAction queued, ApiException error) =>
        new() { Id = "failure-" + queued.Id, Queued = queued, Message = error.Message, Code = error.Code, FailedAt = Iso.Format(Now) };

    // === Making a change ===

    /// <summary>
    /// Send an action under a fresh idempotency key and adopt the server's response; sending again
    /// is safe — the server deduplicates by key. Behind a non-empty queue, or when the server cannot
    /// take it now, the change is applied to the loaded copy and queued instead.
    /// </summary>
    public async Task<PerformResult> PerformAsync(JsonObject action, CancellationToken cancel = default)
    {
        if (UserId.Length == 0) return PerformResult.Failed("Sign in to save changes.");

        await _gate.WaitAsync(cancel);
        try
        {
            // Bumped before any await so a SyncAsync response requested earlier is discarded
            // rather than overwriting this change.
            _revision++;
            // Recorded before sending, because the server may have nothing new to record for a
            // change whose effect is already there — a state that reads the same — and then adopting
            // its response would report a success with no Undo behind it. The entry that landed is
            // the one the response names a newer head than this.
            var before = State.Activity.FirstOrDefault()?.Id;
            var key = Ids.IdempotencyKey();

            // A change queued ahead must not be overtaken; let it go first.
            if (_queue.Count > 0)
            {
                var queued = Enqueue(action, key);
                if (!queued.Ok) return queued;
                try
                {
                    // Offline and session-expired exceptions escape FlushLockedAsync, because it
                    // only catches ApiException with the retryable filter or as a set-aside; they
                    // are caught here and the change stays queued.
                    await FlushLockedAsync(cancel).ConfigureAwait(false);
                    SetStatus(_queue.Count > 0 ? SyncStatus.Waiting : SyncStatus.UpToDate);
                    // Queued is cleared only when the whole queue drained. Even then no undo id is
                    // returned, since the activity entry is not looked up.
                    return _queue.Count > 0 ? queued : queued with { Queued = false };
                }
                catch (OfflineException ex) { SetStatus(SyncStatus.Offline, ex.Message); }
                catch (SessionExpiredException ex) { SetStatus(SyncStatus.SessionExpired, ex.Message); }
                return queued;
            }

            SetStatus(SyncStatus.Saving);
            try
            {
                var envelope = await _api.PostActionAsync(action, key, cancel);
                // Adopted as-is, without Rebase; this branch runs only with an empty queue, so
                // there is nothing to replay.
                State = envelope.State;
                Loaded = true;
                LastSyncedAt = Now;
                Persist();
                SetStatus(SyncStatus.UpToDate);
                // The head entry only if it is one this call added and no undo.
                var head = State.Activity.FirstOrDefault();
                // An action that changed nothing leaves the head equal to before, so no undo is
                // offered. Undoing an undo is not offered either.
                var undo = head is not null && head.Id != before && head.Action != "action.undo" ? head.Id : null;
                return new PerformResult(true, false, null, undo);
            }
            catch (OfflineException)
            {
                // The same key is kept so that, if the request actually reached the server, the
                // replay is deduplicated rather than applied twice.
                return Enqueue(action, key, SyncStatus.Offline);
            }
            catch (SessionExpiredException ex)
            {
                // Keep the change queued under its key; signing in again replays it unchanged.
                var sessionLost = Enqueue(action, key, SyncStatus.SessionExpired);
                // Set after Enqueue because its SetStatus clears LastError.
                LastError = ex.Message;
                return sessionLost;
            }
            catch (ApiException ex) when (ex.IsRetryable)
            {
                return Enqueue(action, key, SyncStatus.Waiting);
            }
            catch (ApiException ex)
            {
                // A non-retryable refusal is not queued and leaves the local copy untouched; only
                // the caller hears about it.
                SetStatus(SyncStatus.UpToDate);
                return PerformResult.Failed(ex.Message);
            }
        }
        finally { _gate.Release(); }
    }

    private PerformResult Enqueue(JsonObject action, string key, SyncStatus? status = null)
    {
        // A null result means the action cannot be simulated locally. Then it is neither queued
        // nor applied, and the status keeps its prior value unless one was passed in.
        var next = LocalApply.Apply(State, action, Now);
        if (next is null)
        {
            var message = "This needs a connection to Life Anchor. Try again when you're online.";
            SetStatus(status ?? Status, message);
            return PerformResult.Failed(message);
        }
        _queue.Add(new QueuedAction
        {
            Id = Ids.New("queued"), Action = action, IdempotencyKey = key, QueuedAt = Iso.Format(Now), Attempts = 0,
        });
        State = next;
        Persist();
        SetStatus(status ?? SyncStatus.Waiting);
        return new PerformResult(true, true, null, null);
    }

    // === Failures ===

    /// <summary>Requeue a set-aside change and try it again, so a server glitch need not lose the
    /// text.</summary>
    public async Task RetryFailureAsync(string failureId, CancellationToken cancel = default)
    {
        await _gate.WaitAsync(cancel);
        try
        {
            var failure = _failures.FirstOrDefault(f => f.Id == failureId);
            if (failure is null) return;
            _failures.Remove(failure);
            _queue.Add(failure.Queued with { Attempts = 0, NextAttemptAt = null });
            // Reapplied locally because the change was removed from the copy's replay when it was
            // set aside. If it no longer applies, the state is kept.
            State = LocalApply.Apply(State, failure.Queued.Action, Now) ?? State;
            Persist();
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
        // Called after releasing the gate; SemaphoreSlim is not reentrant, so calling it while
        // still holding the gate would deadlock.
        await SyncAsync(cancel);
    }

    /// <summary>Drop a set-aside change, its text and all.</summary>
    public async Task DiscardFailureAsync(string failureId, CancellationToken cancel = default)
    {
        await _gate.WaitAsync(cancel);
        try
        {
            _failures.RemoveAll(f => f.Id == failureId);
            Persist();
            Changed?.Invoke();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Try the queue at once, ignoring the back-off.</summary>
    public async Task SyncNowAsync(CancellationToken cancel = default)
    {
        await _gate.WaitAsync(cancel);
        // A new list replaces the old one, because records are immutable. Attempts are kept, so
        // the retry limit still applies.
        try { _queue = _queue.Select(q => q with { NextAttemptAt = null }).ToList(); }
        finally { _gate.Release(); }
        // SyncAsync takes the gate itself, so the gate must be released first, as in
        // RetryFailureAsync.
        await SyncAsync(cancel);
    }
}
