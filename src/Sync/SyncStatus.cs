namespace Steady.Core.Sync;

/// The exhaustive visible sync state. The UI component is chosen
/// exhaustively over this, so a new state cannot ship half-handled.
public enum SyncStatus
{
    /// <summary>
    /// Adding a member forces every exhaustive switch over this enum to handle it.
    /// </summary>
    UpToDate,
    Saving,
    Offline,
    Waiting,
    SessionExpired,
    Error,
}
