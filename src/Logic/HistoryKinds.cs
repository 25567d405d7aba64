/*
 * Holds eight camelCase string constants, one per history kind; the values are the keys
 * themselves, so renaming any one must be matched on the shell side.
 */
namespace Steady.Core.Logic;

/// Unified history kind. Contract: SHELL_KINDS in src/client/shell.mjs.
public static class HistoryKinds
{
    public const string DoneTasks = "doneTasks";
    public const string DeletedTasks = "deletedTasks";
    public const string DeletedExpenses = "deletedExpenses";
    public const string Activity = "activity";
    public const string People = "people";
    public const string Sessions = "sessions";
    public const string Notes = "notes";
    public const string DeletedNotes = "deletedNotes";
}
