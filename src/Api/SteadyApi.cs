using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Steady.Core.Json;
using Steady.Core.Models;

namespace Steady.Core.Api;

/// The site's whole network surface: one HTTPS endpoint, paths under
/// /api/v1, bearer authorization, refresh-token rotation. This is the
/// only place that touches tokens, and the only thing that talks to the
/// network — the app never owns data; it reads and writes through here.
/// Thread-safety: one session at a time in memory; a refresh lock
/// prevents parallel rotation.
public sealed class SteadyApi : IDisposable
{
    /// <summary>
    /// Owns the single HttpClient for this instance; Dispose releases it together with the refresh
    /// gate.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ISessionStore _store;
    private readonly TimeProvider _clock;
    /// <summary>
    /// One slot, so at most one refresh POST is in flight at a time; later callers wait and then
    /// find the rotated session.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Session? _session;

    public Uri BaseUri { get; }
    public Session? Session => _session;
    public bool IsSignedIn => _session is not null;

    public event Action<Session>? SessionChanged;
    public event Action? SessionExpired;

    public SteadyApi(Uri baseUri, ISessionStore store, string userAgent,
        HttpMessageHandler? handler = null, TimeProvider? clock = null)
    {
        BaseUri = baseUri;
        _store = store;
        _clock = clock ?? TimeProvider.System;
        // The 5-minute pooled connection lifetime lets DNS changes be picked up without recreating
        // the client; a handler passed in replaces this default entirely.
        _http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = DecompressionMethods.All,
        })
        {
            // Paths below are relative ("/api/v1/..."), so they resolve against this base address.
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(60),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A session saved by an earlier launch is restored here, so IsSignedIn can be true before
        // any network call.
        _session = store.Load();
    }

    // --- auth (each of these call the site with the matching app endpoint) ---

    /// identifier is a username or the account's email address.
    /// deviceToken is read from the store and sent when one exists.
    public async Task<LoginResult> LoginAsync(string identifier, string password,
        CancellationToken cancel = default)
    {
        var body = new JsonObject { ["identifier"] = identifier, ["password"] = password };
        // An empty or missing device token is left out of the body rather than sent as an empty
        // string.
        var token = _store.LoadDeviceToken();
        if (!string.IsNullOrEmpty(token))
            body["deviceToken"] = token;
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/login",
            body, authorize: false, cancel);
        var result = await ReadAsync<LoginResponse>(response, cancel);
        // A code is required only when the status says so and a pending token came back; any other
        // reply is treated as a completed sign-in, and StoreSession throws if the tokens are
        // missing.
        if (result.Status == "otp_required" &&
            !string.IsNullOrEmpty(result.PendingToken))
            return new LoginResult.CodeRequired(result.PendingToken);
        return new LoginResult.SignedIn(StoreSession(result));
    }

    /// Finishes a sign-in the server held for a code.
    public async Task<Session> VerifyCodeAsync(string pendingToken, string code,
        CancellationToken cancel = default)
    {
        // The code is trimmed so that whitespace pasted with it doesn't fail the check.
        var body = new JsonObject { ["pendingToken"] = pendingToken, ["code"] = code.Trim() };
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/verify-otp",
            body, authorize: false, cancel);
        var result = await ReadAsync<LoginResponse>(response, cancel);
        return StoreSession(result);
    }

    /// Starts phone sign-in and returns the QR code's ticket. No bearer
    /// token: nobody is signed in yet on either end.
    public async Task<PhoneSignIn> StartQrSignInAsync(CancellationToken cancel = default)
    {
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/qr/requests",
            new JsonObject(), authorize: false, cancel);
        return await ReadAsync<PhoneSignIn>(response, cancel);
    }

    /// Offers approval from the code check: with a pending token, a
    /// non-null result is a ticket the app can claim. Returns null when
    /// the server does not offer approval or the ticket is incomplete;
    /// the code route is the fallback either way.
    public async Task<PhoneSignIn?> StartPhoneApprovalAsync(string pendingToken,
        CancellationToken cancel = default)
    {
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/push-requests",
            new JsonObject { ["pendingToken"] = pendingToken }, authorize: false, cancel);
        var request = await ReadAsync<PhoneSignIn>(response, cancel);
        // All three conditions must hold; Eligible being null counts as not offered.
        return request.Eligible == true && request.Id.Length > 0 &&
            request.BrowserSecret.Length > 0 ? request : null;
    }

    /// Asks about a ticket. Waiting: keep polling until the ticket's
    /// ExpiresAt passes. SignedIn: the returned session is already current.
    /// Denied / Gone: stop — no interval fixes either.
    public async Task<PhoneClaim> ClaimPhoneSignInAsync(PhoneSignIn request,
        CancellationToken cancel = default)
    {
        var body = new JsonObject { ["browserSecret"] = request.BrowserSecret };
        // The ticket id is escaped because it becomes a path segment.
        var response = await SendRawAsync(HttpMethod.Post,
            $"/api/v1/auth/qr/requests/{Uri.EscapeDataString(request.Id)}/claim",
            body, authorize: false, cancel);
        var result = await ReadAsync<LoginResponse>(response, cancel);
        // Any status not listed, including a missing one, maps to Gone, so polling stops instead
        // of looping on a reply it can't read.
        return result.Status switch
        {
            "ok" => new PhoneClaim.SignedIn(StoreSession(result)),
            "pending" => new PhoneClaim.Waiting(),
            "denied" => new PhoneClaim.Denied(),
            _ => new PhoneClaim.Gone(),
        };
    }

    /// Creates an account.
    public async Task SignupAsync(string email, string password, string name,
        CancellationToken cancel = default)
    {
        var body = new JsonObject { ["email"] = email, ["password"] = password, ["name"] = name };
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/signup",
            body, authorize: false, cancel);
        await EnsureSuccessAsync(response, cancel);
    }

    /// Finishes account verification.
    public async Task VerifyEmailAsync(string email, string code,
        CancellationToken cancel = default)
    {
        var body = new JsonObject { ["email"] = email, ["code"] = code.Trim() };
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/verify-email",
            body, authorize: false, cancel);
        await EnsureSuccessAsync(response, cancel);
    }

    public async Task ForgotPasswordAsync(string email, CancellationToken cancel = default)
    {
        var body = new JsonObject { ["email"] = email };
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/forgot-password",
            body, authorize: false, cancel);
        await EnsureSuccessAsync(response, cancel);
    }

    public async Task ResetPasswordAsync(string email, string code, string newPassword,
        CancellationToken cancel = default)
    {
        var body = new JsonObject { ["email"] = email, ["code"] = code.Trim(), ["newPassword"] = newPassword };
        var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/reset-password",
            body, authorize: false, cancel);
        await EnsureSuccessAsync(response, cancel);
    }

    /// Forgets the session locally, then tells the site the refresh token
    /// is done. The local forget happens even offline; the revoke is
    /// best-effort.
    public async Task SignOutAsync(CancellationToken cancel = default)
    {
        // Read before SetSession(null) clears the field; afterwards it would be lost.
        var refreshToken = _session?.RefreshToken;
        // Clear local state first: signing out must always work, and a
        // half-revoked server session is reaped by expiry anyway.
        SetSession(null);
        _store.Clear();
        // With no refresh token there is nothing to revoke, so no request is made.
        if (string.IsNullOrEmpty(refreshToken))
            return;
        try
        {
            // The response is disposed unread, so a server error status is ignored here; only a
            // transport failure surfaces, as OfflineException, and it is swallowed.
            using var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/logout",
                new JsonObject { ["refreshToken"] = refreshToken }, authorize: false, cancel);
        }
        catch (OfflineException)
        {
            // Already forgotten locally; the server revokes at refresh-expiry time otherwise.
        }
    }

    private Session StoreSession(LoginResponse result)
    {
        // All three are required. A 500 code is used even though the HTTP call itself succeeded,
        // so callers see this as a server-side fault.
        if (result.User is null || string.IsNullOrEmpty(result.AccessToken) ||
            string.IsNullOrEmpty(result.RefreshToken))
            throw new ApiException(500, "invalid_response",
                "Life Anchor returned an incomplete sign-in response.", "");
        // Missing expiry strings become empty. AccessTokenFresh can't parse an empty string, so
        // the next authorized call refreshes first.
        var session = new Session
        {
            User = result.User,
            AccessToken = result.AccessToken,
            AccessTokenExpiresAt = result.AccessTokenExpiresAt ?? "",
            RefreshToken = result.RefreshToken,
            RefreshTokenExpiresAt = result.RefreshTokenExpiresAt ?? "",
            DeviceToken = result.DeviceToken ?? _session?.DeviceToken ?? "",
        };
        // The device token reaches the store before the session does.
        // Empty is never written.
        if (!string.IsNullOrEmpty(session.DeviceToken))
            _store.SaveDeviceToken(session.DeviceToken);
        // The session is saved before the in-memory swap, so SessionChanged listeners see state
        // that is already persisted.
        _store.Save(session);
        SetSession(session);
        return session;
    }

    private void SetSession(Session? session)
    {
        _session = session;
        // On sign-out this invokes listeners with null despite the non-nullable Action<Session>
        // signature, so handlers must accept null.
        SessionChanged?.Invoke(session!);
    }

    // --- transport ---

    private bool AccessTokenFresh(Session session) =>
        Iso.TryParse(session.AccessTokenExpiresAt, out var expires) &&
        expires - _clock.GetUtcNow() > TimeSpan.FromSeconds(60);

    /// Rotates the access/refresh pair, serially. If another entry
    /// already replaced the session while we waited, its fresh token wins and
    /// the caller's 401 retry simply uses it — no second use of a rotated
    /// refresh token, no spurious SessionExpired.
    private async Task RefreshAsync(Session stale, CancellationToken cancel)
    {
        // Honors cancellation while waiting, so a cancelled caller never enters the section and
        // never releases a slot it didn't take.
        await _refreshGate.WaitAsync(cancel);
        try
        {
            if (_session is null)
                throw new SessionExpiredException();
            // Another caller rotated the pair while this one waited; reusing the old refresh token
            // could be rejected after rotation and wrongly end the session.
            if (!ReferenceEquals(_session, stale) && AccessTokenFresh(_session))
                return;
            var response = await SendRawAsync(HttpMethod.Post, "/api/v1/auth/refresh",
                new JsonObject { ["refreshToken"] = _session.RefreshToken },
                authorize: false, cancel);
            // Only 400 and 401 mean the refresh token itself is rejected; other failures throw an
            // ApiException from ReadAsync and leave the session in place.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                SetSession(null);
                _store.Clear();
                SessionExpired?.Invoke();
                throw new SessionExpiredException();
            }
            // Keep the device token, and the old profile when none comes back.
            var refreshed = await ReadAsync<LoginResponse>(response, cancel);
            // The device token is kept from the current session and not taken from the refresh
            // reply.
            StoreSession(refreshed with
            {
                DeviceToken = _session.DeviceToken,
                User = refreshed.User ?? _session.User,
            });
        }
        finally
        {
            // Released in finally, so a throw, including SessionExpiredException, never leaves the
            // gate held.
            _refreshGate.Release();
        }
    }

    /// The current session with a fresh access token; with no session, a
    /// typed sign-in error rather than a request that can only 401.
    private async Task<Session> AuthorizedSessionAsync(CancellationToken cancel)
    {
        var session = _session ?? throw new SessionExpiredException();
        if (!AccessTokenFresh(session))
            await RefreshAsync(session, cancel);
        // Read again because RefreshAsync may have replaced or cleared the session.
        return _session ?? throw new SessionExpiredException();
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path,
        object? body, bool authorize, CancellationToken cancel,
        IReadOnlyDictionary<string, string>? headers = null, string? accessToken = null)
    {
        // The request is disposed when this method returns, but the response is handed to the
        // caller, who must dispose it.
        using var request = new HttpRequestMessage(method, path);
        // The bearer header is set only when an authorized send also supplies a token; auth
        // endpoints pass authorize: false.
        if (authorize && accessToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (headers is not null)
            foreach (var (k, v) in headers)
                request.Headers.TryAddWithoutValidation(k, v);
        request.Content = body switch
        {
            null => null,
            HttpContent c => c,
            // Callers may already hold a JSON value; it is written with the
            // same options every other request uses.
            JsonNode j => new StringContent(j.ToJsonString(SteadyJson.Options),
                Encoding.UTF8, "application/json"),
            // The options map every body property to the contract's
            // spelling. The client owns this rule, not its callers.
            _ => JsonContent.Create(body, options: SteadyJson.Options),
        };
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed later
            // from the response the caller holds.
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        }
        catch (HttpRequestException ex)
        {
            throw new OfflineException(
                "Life Anchor can't be reached. Changes stay on this PC until you're back online.", ex);
        }
        catch (TaskCanceledException ex) when (!cancel.IsCancellationRequested)
        {
            throw new OfflineException(
                "Life Anchor took too long to answer. Changes stay on this PC until you're back online.", ex);
        }
    }

    /// Lower-level send for endpoints this client doesn't model yet: still
    /// gets the refresh/retry/typed-error behavior. On 401 it rotates tokens
    /// and retries the same request exactly once. The caller owns the
    /// returned response.
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path,
        object? body = null, IReadOnlyDictionary<string, string>? headers = null,
        CancellationToken cancel = default)
    {
        // AuthorizedSessionAsync may refresh (one POST); a body that wants
        // HttpContent semantics (StreamContent, MultipartFormDataContent)
        // must come from a factory for a replayable retry, not one instance
        // replayed on the 401 path.
        if (body is HttpContent)
            throw new ArgumentException("Use SendWithContentAsync for HttpContent bodies.", nameof(body));
        // Refreshes ahead of time when the token is near expiry; the 401 path below covers a token
        // the server revoked early.
        var session = await AuthorizedSessionAsync(cancel);
        var response = await SendRawAsync(method, path, body, authorize: true, cancel, headers,
            session.AccessToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;
        response.Dispose();
        // Passing the session that was just used lets RefreshAsync skip the rotation if another
        // caller already refreshed.
        await RefreshAsync(session, cancel);
        var current = _session ?? throw new SessionExpiredException();
        // A second 401 is returned to the caller as-is; there is no further retry.
        return await SendRawAsync(method, path, body, authorize: true, cancel, headers,
            current.AccessToken);
    }

    /// SendAsync for a body the caller can rebuild (multipart uploads):
    /// content can't be replayed, so this takes a factory it may call twice.
    public async Task<HttpResponseMessage> SendWithContentAsync(HttpMethod method, string path,
        Func<HttpContent> content, CancellationToken cancel = default)
    {
        var session = await AuthorizedSessionAsync(cancel);
        // The factory is called once per attempt, twice at most, so each send gets its own content
        // instance.
        var response = await SendRawAsync(method, path, content(), authorize: true, cancel,
            accessToken: session.AccessToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;
        response.Dispose();
        await RefreshAsync(session, cancel);
        return await SendRawAsync(method, path, content(), authorize: true, cancel,
            accessToken: (_session ?? throw new SessionExpiredException()).AccessToken);
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken cancel = default)
    {
        using var response = await SendAsync(HttpMethod.Get, path, cancel: cancel);
        return await ReadAsync<T>(response, cancel);
    }

    public async Task<T> PostAsync<T>(string path, object body, CancellationToken cancel = default)
    {
        using var response = await SendAsync(HttpMethod.Post, path, body, cancel: cancel);
        return await ReadAsync<T>(response, cancel);
    }

    /// Full pull.
    public Task<StateEnvelope> GetStateAsync(CancellationToken cancel = default) =>
        GetAsync<StateEnvelope>("/api/v1/state", cancel);

    /// Sends one action with its UUID idempotency key.
    public async Task<ActionEnvelope> PostActionAsync(JsonObject action, string idempotencyKey,
        CancellationToken cancel = default)
    {
        // The same key is sent on the 401 retry, so the server can spot a duplicate if the first
        // attempt was applied.
        using var response = await SendAsync(HttpMethod.Post, "/api/v1/actions", action,
            new Dictionary<string, string> { ["Idempotency-Key"] = idempotencyKey }, cancel);
        return await ReadAsync<ActionEnvelope>(response, cancel);
    }

    // --- response handling ---

    public static async Task<T> ReadAsync<T>(HttpResponseMessage response,
        CancellationToken cancel = default)
    {
        await EnsureSuccessAsync(response, cancel);
        var value = await response.Content.ReadFromJsonAsync<T>(SteadyJson.Options, cancel);
        // A JSON "null" body deserializes to null and is rejected here, so callers never receive
        // null.
        if (value is null)
            throw new ApiException((int)response.StatusCode, "empty_response",
                "Life Anchor returned an empty response.", "");
        return value;
    }

    public static async Task EnsureSuccessAsync(HttpResponseMessage response,
        CancellationToken cancel = default)
    {
        if (response.IsSuccessStatusCode)
            return;
        var status = (int)response.StatusCode;
        string text;
        // A body that fails to read still yields an ApiException, built from the status defaults.
        try { text = await response.Content.ReadAsStringAsync(cancel); }
        catch { text = ""; }
        // The error arrives under "error", either as {code, message,
        // requestId} or as a plain message; anything missing falls back
        // to a default for the status.
        var (code, message, requestId) = ParseError(text);
        // For example, a bare 503 with no body gives the code "http_503", the ">= 500" message and
        // an empty requestId.
        throw new ApiException(status, code ?? $"http_{status}", message ?? DefaultMessage(status),
            requestId ?? "");
    }

    private static (string? Code, string? Message, string? RequestId) ParseError(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (null, null, null);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("error", out var error))
                return (null, null, null);
            // A plain string error becomes the message, and the code falls back to the status
            // default.
            if (error.ValueKind == System.Text.Json.JsonValueKind.String)
                return (null, error.GetString(), null);
            if (error.ValueKind != System.Text.Json.JsonValueKind.Object)
                return (null, null, null);
            // GetString throws InvalidOperationException for non-string values such as a numeric
            // code; only JsonException is caught below.
            return (error.TryGetProperty("code", out var c) ? c.GetString() : null,
                error.TryGetProperty("message", out var m) ? m.GetString() : null,
                error.TryGetProperty("requestId", out var r) ? r.GetString() : null);
        }
        catch (System.Text.Json.JsonException)
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Statuses that aren't listed, for example 400 or 409, get the generic message.
    /// </summary>
    private static string DefaultMessage(int status) => status switch
    {
        401 => "Your session has ended. Sign in again.",
        403 => "This isn't allowed for your account.",
        404 => "That wasn't found.",
        429 => "Too many requests. Wait a moment and try again.",
        >= 500 => "Life Anchor is having trouble right now. Try again shortly.",
        _ => "That didn't work. Try again.",
    };

    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }
}
