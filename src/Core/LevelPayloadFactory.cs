/*
 * Converts level events to and from JSON using the shared API serializer options, and wraps a set
 * of events with account and source fields into one request body for the sync API.
 */
using System.Text.Json;
using Sytabex.Networking;

namespace Sytabex.Core;

/// <summary>
/// Pure payload helpers for level events.
/// </summary>
internal static class LevelPayloadFactory
{
    public static string SerializeEvent(LevelEventData @event) =>
        JsonSerializer.Serialize(@event, ApiJson.Options);

    public static LevelEventData DeserializeEvent(string payloadJson) =>
        JsonSerializer.Deserialize<LevelEventData>(payloadJson, ApiJson.Options);

    public static string BuildJson(IReadOnlyCollection<LevelEventData> events,
        string accountId, string source, bool auto)
    {
        // When auto is true, the account goes into SourceAccountId and AccountId stays null;
        // otherwise AccountId carries it and SourceAccountId stays null.
        var request = new LevelsRequest
        {
            AccountId = auto ? null : accountId,
            SourceAccountId = auto ? accountId : null,
            Source = source,
            Events = events.ToList()
        };
        return JsonSerializer.Serialize(request, ApiJson.Options);
    }
}
