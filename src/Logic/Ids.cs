namespace Steady.Core.Logic;

public static class Ids
{
    /// <summary>
    /// Produces keys like "tx-" followed by a hyphenated lowercase GUID.
    /// </summary>
    public static string New(string prefix) => $"{prefix}-{Guid.NewGuid():D}";

    /// <summary>Idempotency key format used by the desktop flow: "desktop.&lt;uuid&gt;".</summary>
    public static string IdempotencyKey() => $"desktop.{Guid.NewGuid():D}";
}
