/*
 * Helpers around the stub server. StartAsync hosts the server in this process on a loopback port
 * the OS picks and exposes its Store. Api and SignInAsync build SteadyApi clients against it, and
 * WorkspaceAsync signs the plain account in and opens its workspace. MemoryStore keeps a client's
 * session and per-user data in dictionaries the tests read directly. TestClock shifts real time by
 * an offset, and Switchboard, as the client's HTTP handler, can fail requests, fake the actions
 * status or hold requests.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Steady.Core.Api;
using Steady.Core.Models;
using Steady.Core.Sync;
using Steady.Stubs.LifeAnchor;

namespace Steady.Core.Tests;

/// <summary>The Life Anchor stand-in, started in this test run on a free loopback port.</summary>
public sealed class StandIn : IAsyncDisposable
{
    public const string Plain = "ada";
    public const string PlainPassword = "steady-ada-1";
    public const string TwoFactor = "grace";
    public const string TwoFactorPassword = "steady-grace-1";

    private readonly WebApplication _app;
    public Uri BaseUri { get; }
    public Store Store { get; }

    private StandIn(WebApplication app, Uri baseUri)
    {
        _app = app;
        BaseUri = baseUri;
        // The store comes from the app's service container, so tests read the server's live data.
        Store = (Store)app.Services.GetService(typeof(Store))!;
    }

    public static async Task<StandIn> StartAsync(params string[] settings)
    {
        // Port 0 lets the OS pick a free port. The real address appears in Urls only after
        // StartAsync, so the Uri is read afterwards. Extra settings follow the URL arguments.
        var app = LifeAnchorServer.Build(["--urls", "http://127.0.0.1:0", .. settings]);
        await app.StartAsync();
        return new StandIn(app, new Uri(app.Urls.First()));
    }

    /// <summary>The newest code the stand-in "sent" to an address.</summary>
    public string LastCode(string to, string kind)
    {
        // Locks the store as the tests' other reads of it do, since server handlers may write it
        // meanwhile. Last throws when no message matches.
        lock (Store) return Store.Outbox.Last(m => m.To == to && m.Kind == kind).Code;
    }

    public SteadyApi Api(MemoryStore? store = null, HttpMessageHandler? handler = null, TimeProvider? clock = null) =>
        new(BaseUri, store ?? new MemoryStore(), "Steady.Core.Tests", handler, clock);

    public async Task<(SteadyApi Api, Session Session)> SignInAsync(MemoryStore? store = null, HttpMessageHandler? handler = null, TimeProvider? clock = null)
    {
        var api = Api(store, handler, clock);
        var result = await api.LoginAsync(Plain, PlainPassword);
        // IsType fails the test unless the plain account's login ends signed in.
        return (api, Assert.IsType<LoginResult.SignedIn>(result).Session);
    }

    /// <summary>A plain account signed in, with its workspace opened.</summary>
    public async Task<(SteadyApi Api, Workspace Workspace, MemoryStore Store)> WorkspaceAsync(Switchboard? switchboard = null)
    {
        var store = new MemoryStore();
        // The switchboard, when given, becomes the client's handler, so every workspace request
        // passes through it.
        var (api, session) = await SignInAsync(store, switchboard);
        var workspace = new Workspace(api, store);
        workspace.Open(session.User.Id);
        return (api, workspace, store);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>The caller's session and workspace storage, kept in memory.</summary>
public sealed class MemoryStore : ISessionStore, IWorkspaceStorage
{
    public Session? Saved;
    public string Device = "";
    public readonly Dictionary<string, SteadyState> Snapshots = [];
    public readonly Dictionary<string, List<QueuedAction>> Queues = [];
    public readonly Dictionary<string, List<SyncFailure>> FailureLists = [];

    public Session? Load() => Saved;
    public void Save(Session session) => Saved = session;
    public void Clear() => Saved = null;
    public string LoadDeviceToken() => Device;
    public void SaveDeviceToken(string token) => Device = token;

    public SteadyState? LoadSnapshot(string userId) => Snapshots.GetValueOrDefault(userId);
    public void SaveSnapshot(string userId, SteadyState state) => Snapshots[userId] = state;
    /// <summary>
    /// Queue and failure loads and saves copy the lists, so a caller's list never aliases the
    /// stored one; an unknown user gives an empty list. Snapshots are stored as given.
    /// </summary>
    public List<QueuedAction> LoadQueue(string userId) => [.. Queues.GetValueOrDefault(userId) ?? []];
    public void SaveQueue(string userId, IReadOnlyList<QueuedAction> queue) => Queues[userId] = [.. queue];
    public List<SyncFailure> LoadFailures(string userId) => [.. FailureLists.GetValueOrDefault(userId) ?? []];
    public void SaveFailures(string userId, IReadOnlyList<SyncFailure> failures) => FailureLists[userId] = [.. failures];
    /// <summary>
    /// Drops one user's workspace data but keeps the session and device token.
    /// </summary>
    public void Forget(string userId)
    {
        Snapshots.Remove(userId);
        Queues.Remove(userId);
        FailureLists.Remove(userId);
    }
}

/// <summary>A clock the test moves forward.</summary>
public sealed class TestClock : TimeProvider
{
    public TimeSpan Offset;
    /// <summary>
    /// Real time plus Offset; raising Offset moves the clock forward.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow + Offset;
}

/// <summary>Sits between SteadyApi and the network: can act as if the server were unreachable,
/// answer POST /actions with a status of the test's choosing, or hold every request until the
/// test lets it through.</summary>
public sealed class Switchboard : DelegatingHandler
{
    public bool Offline;
    public HttpStatusCode? ActionStatus;
    public int Sent;
    private TaskCompletionSource? _hold;
    private TaskCompletionSource _holding = new();

    public Switchboard() : base(new SocketsHttpHandler()) { }

    /// <summary>Holds every request from now until Release; the task ends once one is held.</summary>
    public Task HoldRequests()
    {
        // Asynchronous continuations keep Release and the first held request from running awaiting
        // code inline on their own threads.
        _hold = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _holding = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return _holding.Task;
    }

    /// <summary>
    /// Must follow HoldRequests. The completed source stays in place, so later requests pass
    /// straight through until HoldRequests is called again.
    /// </summary>
    public void Release() => _hold!.SetResult();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // Every request is counted, including held and failing ones. The hold comes before the
        // offline check, so a request released while Offline is set still fails.
        Sent++;
        if (_hold is { } hold) { _holding.TrySetResult(); await hold.Task; }
        if (Offline) throw new HttpRequestException("unreachable");
        // Only the actions endpoint gets the faked status, with an empty body; state pulls still
        // reach the server.
        if (ActionStatus is { } status && request.RequestUri!.AbsolutePath == "/api/v1/actions")
            return new HttpResponseMessage(status) { Content = new StringContent("") };
        return await base.SendAsync(request, cancel);
    }
}
