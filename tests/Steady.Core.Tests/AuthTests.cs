using System.Text.Json.Nodes;
using Steady.Core.Api;

namespace Steady.Core.Tests;

public class AuthTests
{
    /// <summary>
    /// Posts an approve or deny verdict for the ticket from an already signed-in client. A
    /// non-success status throws ApiException, which the refused-approval test catches to read its
    /// status.
    /// </summary>
    private static async Task Phone(SteadyApi phone, PhoneSignIn ticket, string verdict)
    {
        using var response = await phone.SendAsync(HttpMethod.Post, $"/api/v1/auth/qr/requests/{ticket.Id}/{verdict}", new JsonObject());
        await SteadyApi.EnsureSuccessAsync(response);
    }

    [Fact]
    public async Task SignUp_VerifyEmail_ThenSignIn()
    {
        await using var server = await StandIn.StartAsync();
        using var api = server.Api();
        await api.SignupAsync("lin@example.com", "pw-lin-1", "Lin");
        // Not verified yet: the account can't sign in.
        await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("lin@example.com", "pw-lin-1"));
        // The address is already taken even though that account is still unverified, so a second
        // sign-up gets 409.
        var duplicate = await Assert.ThrowsAsync<ApiException>(() => api.SignupAsync("lin@example.com", "x", "Lin"));
        Assert.Equal(409, duplicate.Status);
        // A code with a non-digit is refused with 400.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.VerifyEmailAsync("lin@example.com", "000000x"))).Status);

        // The spaces around the mailed code check that the verify route trims its input.
        await api.VerifyEmailAsync("lin@example.com", " " + server.LastCode("lin@example.com", "verify-email") + " ");
        var signedIn = Assert.IsType<LoginResult.SignedIn>(await api.LoginAsync("lin@example.com", "pw-lin-1"));
        Assert.Equal("Lin", signedIn.Session.User.Name);
        Assert.True(api.IsSignedIn);

        // A wrong password still gives 401 invalid_credentials after the account has signed in
        // once.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("lin@example.com", "nope"));
        Assert.Equal(401, wrong.Status);
        Assert.Equal("invalid_credentials", wrong.Code);
    }

    [Fact]
    public async Task TwoFactor_CodeThenTrustedDevice()
    {
        await using var server = await StandIn.StartAsync();
        var store = new MemoryStore();
        using var api = server.Api(store);
        // The seeded two-factor account gets CodeRequired instead of a session, and the client
        // stays signed out until the code is verified.
        var held = Assert.IsType<LoginResult.CodeRequired>(await api.LoginAsync(StandIn.TwoFactor, StandIn.TwoFactorPassword));
        Assert.False(api.IsSignedIn);
        await Assert.ThrowsAsync<ApiException>(() => api.VerifyCodeAsync(held.PendingToken, "not-it"));

        var session = await api.VerifyCodeAsync(held.PendingToken, server.LastCode("grace@example.com", "sign-in-code"));
        // The verified session carries a device token, and the client writes that token to its
        // store.
        Assert.NotEqual("", session.DeviceToken);
        Assert.Equal(session.DeviceToken, store.Device);

        // The kept device token skips the code next time.
        using var again = server.Api(new MemoryStore { Device = store.Device });
        Assert.IsType<LoginResult.SignedIn>(await again.LoginAsync("grace@example.com", StandIn.TwoFactorPassword));
    }

    [Fact]
    public async Task TwoFactor_ApprovedOnThePhone()
    {
        await using var server = await StandIn.StartAsync();
        using var phone = server.Api();
        var phoneHeld = Assert.IsType<LoginResult.CodeRequired>(await phone.LoginAsync(StandIn.TwoFactor, StandIn.TwoFactorPassword));
        // The phone first completes its own code sign-in, so that it holds a session for the same
        // user it will approve for.
        await phone.VerifyCodeAsync(phoneHeld.PendingToken, server.LastCode("grace@example.com", "sign-in-code"));

        using var desktop = server.Api();
        var held = Assert.IsType<LoginResult.CodeRequired>(await desktop.LoginAsync(StandIn.TwoFactor, StandIn.TwoFactorPassword));
        // Turns the held desktop sign-in into a phone ticket; claiming the ticket before anyone
        // approves it returns Waiting.
        var ticket = await desktop.StartPhoneApprovalAsync(held.PendingToken);
        Assert.NotNull(ticket);
        Assert.IsType<PhoneClaim.Waiting>(await desktop.ClaimPhoneSignInAsync(ticket));

        // Another user's phone may not approve it.
        var (other, _) = await server.SignInAsync();
        using (other)
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => Phone(other, ticket, "approve"))).Status);

        await Phone(phone, ticket, "approve");
        var claim = Assert.IsType<PhoneClaim.SignedIn>(await desktop.ClaimPhoneSignInAsync(ticket));
        Assert.Equal("grace@example.com", claim.Session.User.Email);
        Assert.True(desktop.IsSignedIn);
    }

    [Fact]
    public async Task QrSignIn_WaitingApprovedDeniedGone()
    {
        await using var server = await StandIn.StartAsync();
        var (phone, _) = await server.SignInAsync();
        using var _phone = phone;
        using var desktop = server.Api();

        var ticket = await desktop.StartQrSignInAsync();
        // The QR link the desktop shows embeds the ticket's QR token.
        Assert.Contains(ticket.QrToken, ticket.QrLink);
        Assert.IsType<PhoneClaim.Waiting>(await desktop.ClaimPhoneSignInAsync(ticket));
        // A claim must carry the ticket's browser secret: changing only that field gives 403.
        var forged = await Assert.ThrowsAsync<ApiException>(() => desktop.ClaimPhoneSignInAsync(ticket with { BrowserSecret = "guess" }));
        Assert.Equal(403, forged.Status);
        await Phone(phone, ticket, "approve");
        Assert.IsType<PhoneClaim.SignedIn>(await desktop.ClaimPhoneSignInAsync(ticket));
        // The first successful claim uses up the ticket, so claiming it again returns Gone.
        Assert.IsType<PhoneClaim.Gone>(await desktop.ClaimPhoneSignInAsync(ticket));

        using var refused = server.Api();
        var second = await refused.StartQrSignInAsync();
        await Phone(phone, second, "deny");
        Assert.IsType<PhoneClaim.Denied>(await refused.ClaimPhoneSignInAsync(second));
        Assert.False(refused.IsSignedIn);
    }

    [Fact]
    public async Task ForgotAndResetPassword()
    {
        await using var server = await StandIn.StartAsync();
        using var api = server.Api();
        // Asking for a reset for an unknown address doesn't throw, the same as for a known one.
        await api.ForgotPasswordAsync("nobody@example.com");
        await api.ForgotPasswordAsync("ada@example.com");
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.ResetPasswordAsync("ada@example.com", "bad", "new-pass-2"))).Status);
        await api.ResetPasswordAsync("ada@example.com", server.LastCode("ada@example.com", "reset-password"), "new-pass-2");

        // After the reset the old password gives 401 and the new one works, with the username
        // standing in for the address.
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ada", StandIn.PlainPassword))).Status);
        Assert.IsType<LoginResult.SignedIn>(await api.LoginAsync("ada", "new-pass-2"));
    }

    [Fact]
    public async Task Session_RestoredAndRefreshedBeforeTheCall()
    {
        await using var server = await StandIn.StartAsync();
        var store = new MemoryStore();
        var (first, session) = await server.SignInAsync(store);
        // Disposing the first client leaves the session only in the store.
        first.Dispose();

        var clock = new TestClock();
        // A new client built on that store is signed in at once, and Assert.Same shows it holds
        // the very session object the store kept.
        using var api = server.Api(store, clock: clock);
        Assert.True(api.IsSignedIn);
        Assert.Equal("v1", (await api.GetStateAsync()).Version);
        Assert.Same(session, api.Session);

        // Twenty minutes on, the access token has lapsed: the pair is rotated first.
        clock.Offset = TimeSpan.FromMinutes(20);
        await api.GetStateAsync();
        Assert.NotEqual(session.RefreshToken, api.Session!.RefreshToken);
        // The rotated session is saved back to the store straight away.
        Assert.Same(api.Session, store.Saved);
        // The old refresh token was rotated away.
        using var stale = server.Api(new MemoryStore { Saved = session }, clock: clock);
        await Assert.ThrowsAsync<SessionExpiredException>(() => stale.GetStateAsync());
    }

    [Fact]
    public async Task RefusedRefresh_EndsTheSession()
    {
        await using var server = await StandIn.StartAsync();
        var store = new MemoryStore();
        var clock = new TestClock();
        var (api, session) = await server.SignInAsync(store, clock: clock);
        using var _api = api;
        var expired = 0;
        // Counts SessionExpired raises so the test can check the event fires exactly once.
        api.SessionExpired += () => expired++;

        // Signed out elsewhere: the refresh token is revoked.
        using (var elsewhere = server.Api(new MemoryStore { Saved = session }))
            await elsewhere.SignOutAsync();
        // An hour on, the access token has lapsed, so the next call must refresh, and the revoked
        // refresh token is refused.
        clock.Offset = TimeSpan.FromHours(1);

        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetStateAsync());
        Assert.Equal(1, expired);
        // Ending the session also clears the stored session and the signed-in flag.
        Assert.Null(store.Saved);
        Assert.False(api.IsSignedIn);
    }

    [Fact]
    public async Task SignOut_ClearsLocallyEvenWithTheServerGone()
    {
        await using var server = await StandIn.StartAsync();
        var store = new MemoryStore();
        var switchboard = new Switchboard();
        var (api, _) = await server.SignInAsync(store, switchboard);
        using var _api = api;
        // With the switchboard set offline, the sign-out still clears the store and the signed-in
        // flag, and the next call fails with SessionExpiredException.
        switchboard.Offline = true;
        await api.SignOutAsync();
        Assert.Null(store.Saved);
        Assert.False(api.IsSignedIn);
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetStateAsync());
    }
}
