using System.Text.Json.Serialization;

namespace Steady.Core.Api;

public sealed record PhoneSignIn
{
    /// <summary>
    /// Null means eligibility was not reported, which differs from an explicit false.
    /// </summary>
    public bool? Eligible { get; init; }
    public string Id { get; init; } = "";
    // The mobile-web fallback link's secret token.
    public string QrToken { get; init; }
    // Secret the desktop keeps so only it can poll the result.
    public string BrowserSecret { get; init; } = "";
    public string ExpiresAt { get; init; } = "";

    // The link the phone scans when it has no app, built from the token.
    public string QrLink => "https://app.signin.example/qr-login/" + QrToken;
}

/// <summary>
/// Nested records form a closed set of poll outcomes, so callers can switch on the exact type; only
/// SignedIn carries a session.
/// </summary>
public abstract record PhoneClaim
{
    public sealed record Waiting : PhoneClaim;          // nobody has scanned yet
    public sealed record SignedIn(Session Session) : PhoneClaim;
    public sealed record Denied : PhoneClaim;
    public sealed record Gone : PhoneClaim;             // expired or already used
}

public sealed record StateEnvelope
{
    public string Version { get; init; } = "v1";
    public string ServerTime { get; init; } = "";
    /// <summary>
    /// Defaults to a fresh state so a body missing the field never yields null.
    /// </summary>
    public Steady.Core.Models.SteadyState State { get; init; } = new();
}

public sealed record ActionEnvelope
{
    public string Version { get; init; } = "v1";
    public string ServerTime { get; init; } = "";
    public string MutationId { get; init; } = "";
    /// <summary>
    /// Set when the server saw this MutationId before, so the returned State reflects the earlier
    /// application rather than a second one.
    /// </summary>
    public bool Replayed { get; init; }
    public Steady.Core.Models.SteadyState State { get; init; } = new();
}

public sealed record ApiErrorBody
{
    public ApiErrorDetail Error { get; init; }
}

public sealed record ApiErrorDetail
{
    public string Code { get; init; } = "";
    public string Message { get; init; } = "";
    public string RequestId { get; init; } = "";
}

// A real error from the API. Distinct from connectivity failures so the app
// can never pretend offline state was saved.
public sealed class ApiException : Exception
{
    public ApiException(int status, string code, string message, string requestId = "")
        : base(message)
    {
        Status = status;
        Code = code;
        RequestId = requestId;
    }
    public int Status { get; }
    public string Code { get; }
    public string RequestId { get; }
    /// <summary>
    /// Only 408, 429 and 5xx statuses count as retryable; every other 4xx is treated as final, so
    /// retrying cannot change the outcome.
    /// </summary>
    public bool IsRetryable => Status >= 500 || Status is 408 or 429;
}

public sealed class OfflineException : Exception
{
    public OfflineException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException()
        : base("Your session has ended. Sign in again to keep syncing — everything on this PC is kept.") { }
}

public sealed record HistoryPage<T>
{
    public List<T> Records { get; init; } = new();
    /// <summary>
    /// Paging should continue only while this is true; an empty Records list can still arrive with
    /// it set.
    /// </summary>
    public bool HasMore { get; init; }
}

public sealed record RegionResponse
{
    public string NetworkCountry { get; init; }
}
