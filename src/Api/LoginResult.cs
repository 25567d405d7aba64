namespace Steady.Core.Api;

/// <summary>Outcome of <see cref="SteadyApi.LoginAsync"/>. Either the API minted a full session, or the account has TOTP enabled.</summary>
public abstract record LoginResult
{
    /// <summary>Email + password were valid and 2FA either isn't enabled or was just satisfied. The caller now has a usable session.</summary>
    public sealed record SignedIn(Session Session) : LoginResult;

    /// <summary>Credentials are valid but the account has 2FA enabled. Call <see cref="SteadyApi.VerifyCodeAsync"/> with a code and the <see cref="PendingToken"/>.</summary>
    public sealed record CodeRequired(string PendingToken) : LoginResult;
}
