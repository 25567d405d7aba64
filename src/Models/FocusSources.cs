/*
 * Holds three lowercase string constants naming the kinds of focus source.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

public static class FocusSources
{
    public const string Timer = "timer";
    public const string Stopwatch = "stopwatch";
    public const string Manual = "manual";
}
