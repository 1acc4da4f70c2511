/*
 * Plain data records for persistence, with no behavior of their own. PersistedExecution carries an
 * execution's identifiers, two millisecond timestamps, a dedupe fingerprint, source identifiers, a
 * JSON payload and attempt bookkeeping. PersistedLevelEvent carries the same attempt fields around
 * an event's JSON. PersistedLevelObservation bundles symbols, order projections and events that
 * travel together.
 */
using System.Collections.Generic;
using Sytabex.Core;

namespace Sytabex.Persistence;

internal sealed class PersistedExecution
{
    public string ExecutionId { get; set; } = "";
    public long ObservedAtUtcMs { get; set; }
    public long ExecutedAtUtcMs { get; set; }
    public string DedupeFingerprint { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string RawSymbol { get; set; } = "";
    public string SourceAccountId { get; set; } = "";
    public string SourceSecurityId { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public long NextAttemptUtcMs { get; set; }
    public int AttemptCount { get; set; }
    public bool AllowPostAcceptSideEffects { get; set; }
    public string? LastError { get; set; }
    public string IngestionMode { get; set; } = "";
}

internal sealed class PersistedLevelEvent
{
    public string EventId { get; set; } = "";
    public long ObservedAtUtcMs { get; set; }
    public string AccountId { get; set; } = "";
    public string RawSymbol { get; set; } = "";
    public string EventJson { get; set; } = "";
    public long NextAttemptUtcMs { get; set; }
    public int AttemptCount { get; set; }
    public string? LastError { get; set; }
}

internal sealed class PersistedLevelObservation
{
    /// <summary>
    /// The required modifier makes every object initializer set all three collections, so an
    /// observation cannot be built with any of them left unassigned.
    /// </summary>
    public required IReadOnlyCollection<string> SymbolsToReplace { get; init; }
    public required IReadOnlyCollection<PersistedOrderProjection> Projections { get; init; }
    public required IReadOnlyCollection<PersistedLevelEvent> Events { get; init; }
}
