// Stand-in for the Life Anchor service: the in-memory accounts, tokens and per-user state behind
// the routes in Program.cs. Nothing is written to disk; a restart starts again from seed.json.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Steady.Core.Api;
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Stubs.LifeAnchor;

/// <summary>A message the real service would send: a sign-up or reset code by mail, or the code
/// an authenticator app would show for a held sign-in.</summary>
public sealed record Mail(string To, string Kind, string Code);

/// <summary>What one statement import made, so listing and undo can find it again.</summary>
public sealed record ImportRecord
{
    public string Id { get; init; } = "";
    public string AccountId { get; init; } = "";
    public bool AccountCreated { get; init; }
    public string FileName { get; init; } = "";
    public string PresetId { get; init; } = "";
    public string? PeriodStart { get; init; }
    public string? PeriodEnd { get; init; }
    public int SkippedCount { get; init; }
    public List<string> Created { get; init; } = [];
    public string CreatedAt { get; init; } = "";
}

/// <summary>Everything an undo puts back: the state and the two lists kept beside it.</summary>
public sealed record Snapshot(SteadyState State, List<NoteRecord> DeletedNotes, List<ImportRecord> Imports);

public sealed class Account
{
    public string Id { get; init; } = Ids.New("user");
    public string Email { get; init; } = "";
    public string Username { get; init; } = "";
    public string Name { get; init; } = "";
    public string PasswordHash { get; set; } = "";
    public bool Verified { get; set; }
    public bool TwoFactor { get; init; }
    public string? EmailCode { get; set; }
    public string? ResetCode { get; set; }
    public HashSet<string> TrustedDevices { get; } = [];

    /// <summary>The whole state; GET /state shows a window of it.</summary>
    public SteadyState State { get; set; } = SteadyState.Empty;
    public List<NoteRecord> DeletedNotes { get; set; } = [];
    public List<ImportRecord> Imports { get; set; } = [];
    public Dictionary<string, Snapshot> Before { get; } = [];
    public Dictionary<string, string> Mutations { get; } = [];
    public List<(AttachmentRecord Record, byte[] Bytes)> Attachments { get; } = [];

    public MobileUser User => new() { Id = Id, Name = Name, Email = Email };
    public Snapshot Snap() => new(State, [.. DeletedNotes], [.. Imports]);
}

/// <summary>A sign-in held for a second factor, by code or by approval on the phone.</summary>
public sealed record PendingLogin(string UserId, string Code, DateTimeOffset Expires);

/// <summary>A phone sign-in ticket: a QR request, or a push request tied to a held sign-in.</summary>
public sealed class PhoneRequest
{
    public string Id { get; init; } = Ids.New("qr");
    public string BrowserSecret { get; init; } = Token();
    public string QrToken { get; init; } = Token();
    public DateTimeOffset Expires { get; init; }
    /// <summary>Set for a push request: only this user may approve it.</summary>
    public string? PendingUserId { get; init; }
    public string Status { get; set; } = "pending";
    public string? ApprovedUserId { get; set; }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}

public sealed class Store
{
    private readonly TimeSpan _accessLifetime;
    private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);

    public Store(int accessTokenSeconds, int stateWindow)
    {
        _accessLifetime = TimeSpan.FromSeconds(accessTokenSeconds);
        StateWindow = stateWindow;
    }

    public int StateWindow { get; }
    public List<Account> Accounts { get; } = [];
    public List<Mail> Outbox { get; } = [];
    public Dictionary<string, (string UserId, DateTimeOffset Expires)> AccessTokens { get; } = [];
    public Dictionary<string, (string UserId, DateTimeOffset Expires)> RefreshTokens { get; } = [];
    public Dictionary<string, PendingLogin> Pending { get; } = [];
    public Dictionary<string, PhoneRequest> PhoneRequests { get; } = [];

    public static string Hash(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("life-anchor:" + password)));

    public static string Code() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    public void Send(string to, string kind, string code)
    {
        Outbox.Add(new Mail(to, kind, code));
        Console.WriteLine($"[life-anchor] {kind} for {to}: {code}");
    }

    public Account? Find(string identifier) => Accounts.FirstOrDefault(a =>
        a.Email.Equals(identifier.Trim(), StringComparison.OrdinalIgnoreCase) ||
        a.Username.Equals(identifier.Trim(), StringComparison.OrdinalIgnoreCase));

    public Account? ById(string id) => Accounts.FirstOrDefault(a => a.Id == id);

    public void Seed(string path)
    {
        if (!File.Exists(path)) return;
        var seed = JsonNode.Parse(File.ReadAllText(path))?["accounts"]?.AsArray() ?? [];
        foreach (var entry in seed)
            Accounts.Add(new Account
            {
                Username = (string?)entry?["username"] ?? "",
                Email = (string?)entry?["email"] ?? "",
                Name = (string?)entry?["name"] ?? "",
                PasswordHash = Hash((string?)entry?["password"] ?? ""),
                TwoFactor = (bool?)entry?["twoFactor"] ?? false,
                Verified = true,
            });
    }

    /// <summary>A fresh token pair in the reply shape the client's LoginResponse reads.</summary>
    public LoginResponse SignIn(Account account, string? deviceToken, DateTimeOffset now)
    {
        var access = "at-" + Guid.NewGuid().ToString("N");
        var refresh = "rt-" + Guid.NewGuid().ToString("N");
        AccessTokens[access] = (account.Id, now + _accessLifetime);
        RefreshTokens[refresh] = (account.Id, now + RefreshLifetime);
        return new LoginResponse
        {
            Status = "ok",
            User = account.User,
            AccessToken = access,
            AccessTokenExpiresAt = Iso.Format(now + _accessLifetime),
            RefreshToken = refresh,
            RefreshTokenExpiresAt = Iso.Format(now + RefreshLifetime),
            DeviceToken = deviceToken,
        };
    }

    /// <summary>A signed-in reply that also trusts this device, so its next sign-in skips the code.</summary>
    public LoginResponse SignInTrusted(Account account, DateTimeOffset now)
    {
        var device = "dt-" + Guid.NewGuid().ToString("N");
        account.TrustedDevices.Add(device);
        return SignIn(account, device, now);
    }

    public Account? Bearer(HttpRequest request, DateTimeOffset now)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        return AccessTokens.TryGetValue(header["Bearer ".Length..], out var token) && token.Expires > now
            ? ById(token.UserId) : null;
    }

    /// <summary>What GET /state and every action reply carry: the newest expenses and transfers
    /// up to the window, and the newest 80 activity entries; older ones are paged in through the
    /// history routes. Each list is ordered as those routes page it, by time then id, so that the
    /// cursor taken from the state's oldest entry skips none.</summary>
    public SteadyState Visible(Account account) => account.State with
    {
        Expenses = Newest(account.State.Expenses, e => e.SpentAt, e => e.Id, StateWindow),
        Transfers = Newest(account.State.Transfers, t => t.TransferredAt, t => t.Id, StateWindow),
        Activity = Newest(account.State.Activity, e => e.CreatedAt, e => e.Id, 80),
    };

    /// <summary>The first <paramref name="count"/> records newest first by time, then id: the one
    /// order the state and the history routes share.</summary>
    public static List<T> Newest<T>(IEnumerable<T> records, Func<T, string> at, Func<T, string> id, int count) =>
        records.OrderByDescending(at, StringComparer.Ordinal).ThenByDescending(id, StringComparer.Ordinal).Take(count).ToList();
}
