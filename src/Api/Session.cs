using Steady.Core.Models;

namespace Steady.Core.Api;

/// <summary>
/// The signed-in session SteadyApi holds and ISessionStore keeps between launches. Text fields
/// turn null into "", so a stored copy missing a field still reads cleanly.
/// </summary>
public sealed record Session
{
    public MobileUser User { get; init => field = value ?? new(); } = new();
    public string AccessToken { get; init => field = value ?? ""; } = "";
    public string AccessTokenExpiresAt { get; init => field = value ?? ""; } = "";
    public string RefreshToken { get; init => field = value ?? ""; } = "";
    public string RefreshTokenExpiresAt { get; init => field = value ?? ""; } = "";
    public string DeviceToken { get; init => field = value ?? ""; } = "";
}
