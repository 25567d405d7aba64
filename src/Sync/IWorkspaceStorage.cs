using System.Text.Json;
using Steady.Core.Json;
using Steady.Core.Models;

namespace Steady.Core.Sync;

/// Persistent layout — the writing apps keep these names in their
/// per-person folder: state.json (snapshot), queue.json (unsent actions),
/// failures.json (rejected actions awaiting dismissal). One signed-in
/// user writes here at a time; a different person gets their own folder.
///
/// Writes are atomic (temp file + rename) — a torn wifi-drop write would
/// otherwise destroy the queue or the snapshot. A corrupt snapshot file is
/// treated as absent: the next pull refills it.
public interface IWorkspaceStorage
{
    /// <summary>
    /// Returns null when the file is absent or corrupt, and the next pull refills it.
    /// </summary>
    SteadyState? LoadSnapshot(string userId);
    void SaveSnapshot(string userId, SteadyState state);
    List<QueuedAction> LoadQueue(string userId);
    /// <summary>
    /// Saving replaces the entire queue file in one atomic write, not by appending.
    /// </summary>
    void SaveQueue(string userId, IReadOnlyList<QueuedAction> queue);
    List<SyncFailure> LoadFailures(string userId);
    void SaveFailures(string userId, IReadOnlyList<SyncFailure> failures);
    /// <summary>
    /// Removes every file in this user's folder.
    /// </summary>
    void Forget(string userId);
}
