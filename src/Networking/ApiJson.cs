using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sytabex.Networking;

/// <summary>
/// Shared JSON options for the Sytabex API surface.
/// </summary>
internal static class ApiJson
{
    /// <summary>
    /// Camel-case names on write and case-insensitive matching on read; null properties are left
    /// out of request bodies.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
