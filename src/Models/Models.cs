/*
 * Four sealed records hold routine, activity, person and category data for System.Text.Json.
 * Non-nullable string and list properties turn a null assignment into a default, including a JSON
 * null read by the deserializer. Nullable properties such as DeletedAt keep null, and each Extra
 * dictionary carries unknown JSON members through a read and write.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

public sealed record RoutineRecord
{
    /// <summary>
    /// The init accessor writes the backing field through the field keyword, so new RoutineRecord {
    /// Id = null } gives Id == "".
    /// </summary>
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    public string Detail { get; init => field = value ?? ""; } = "";
    public string Time { get; init => field = value ?? ""; } = "";
    public string Area { get; init => field = value ?? ""; } = "";
    public int Enabled { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// A null list becomes a fresh empty list. Record equality compares this list by reference, so
    /// two records holding equal entries in separate lists are not equal.
    /// </summary>
    public List<string> CompletionHistory { get; init => field = value ?? new(); } = new();

    /// <summary>
    /// JSON properties that match no member are collected here on deserialization and written back
    /// on serialization, so they survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record ActivityRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string EntityType { get; init => field = value ?? ""; } = "";
    public string EntityId { get; init => field = value ?? ""; } = "";
    public string Action { get; init => field = value ?? ""; } = "";
    public string Summary { get; init => field = value ?? ""; } = "";
    public string? BeforeJson { get; init; }
    public string? AfterJson { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string? UndoneAt { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record PersonRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    public string Phone { get; init => field = value ?? ""; } = "";
    public string Email { get; init => field = value ?? ""; } = "";
    public int TrackWhatsapp { get; init; }
    public int TrackEmail { get; init; }
    public string Notes { get; init => field = value ?? ""; } = "";
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}

public sealed record CategoryRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// Null falls back to TaskAreas.Personal rather than the empty string; Color likewise falls
    /// back to "green".
    /// </summary>
    public string Area { get; init => field = value ?? TaskAreas.Personal; } = TaskAreas.Personal;
    public string Color { get; init => field = value ?? "green"; } = "green";
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
