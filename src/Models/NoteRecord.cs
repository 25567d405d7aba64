/*
 * Describes a note as an init-only record; null assigned to any non-nullable string becomes an
 * empty string, whereas PinnedAt and DeletedAt keep null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

public sealed record NoteRecord
{
    public string Id      { get; init => field = value ?? ""; } = "";
    public string Title   { get; init => field = value ?? ""; } = "";
    public string Body    { get; init => field = value ?? ""; } = "";
    public string Source  { get; init => field = value ?? ""; } = "";
    public string? PinnedAt { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }

    /// <summary>
    /// Unknown JSON properties are collected here and written back when serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
