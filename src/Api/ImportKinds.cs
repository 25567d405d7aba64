namespace Steady.Core.Api;

/// The kinds of the server's decision for one transaction of a finished import.
public static class ImportKinds
{
    /// <summary>
    /// These values must match the server's decision strings exactly.
    /// </summary>
    public const string Spending = "spending";
    public const string Adjustment = "adjustment";
    public const string Transfer = "transfer";
    public const string Skip = "skip";
}
