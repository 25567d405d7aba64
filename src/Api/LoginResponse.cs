using Steady.Core.Models;

namespace Steady.Core.Api;

/// <summary>
/// The auth endpoints' reply. Every field may be absent: a held sign-in carries only Status and
/// PendingToken, a refresh may leave out the user.
/// </summary>
public sealed record LoginResponse
{
    public string? Status { get; init; }
    public string? PendingToken { get; init; }
    public MobileUser? User { get; init; }
    public string? AccessToken { get; init; }
    public string? AccessTokenExpiresAt { get; init; }
    public string? RefreshToken { get; init; }
    public string? RefreshTokenExpiresAt { get; init; }
    public string? DeviceToken { get; init; }
}
