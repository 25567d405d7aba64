using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Json;

/// <summary>
/// The one set of serializer options every request, response, action payload and CSV cell goes
/// through, so the contract's spelling is decided in a single place.
/// </summary>
public static class SteadyJson
{
    /// <summary>
    /// camelCase on the wire, read without regard to case; nulls are written, so a patch can clear
    /// a field — the records mark the few properties that skip null themselves.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
