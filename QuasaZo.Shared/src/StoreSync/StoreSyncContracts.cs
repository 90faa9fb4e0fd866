/*
 * Immutable init-only records describe a seat's status with queue and spool counters, and an
 * aggregated process observation that nests its ancestor processes. Required members must be set
 * in the object initializer, and the rest default to null, zero or empty lists.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record SeatStatusSyncRow
{
    public required string SeatId { get; init; }
    public required string AgentId { get; init; }
    public required string Status { get; init; }
    public string? AgentVersion { get; init; }
    /// <summary>
    /// PolicyGeneratedAt is a nullable string rather than a DateTimeOffset, so nothing here checks
    /// its format.
    /// </summary>
    public string? PolicyGeneratedAt { get; init; }
    public int ActiveSessionCount { get; init; }
    public int QueuedEventCount { get; init; }
    public long SpoolBytes { get; init; }
    /// <summary>
    /// Both queued-event bounds are nullable, so they can be absent. The two non-nullable
    /// timestamps below fall back to default(DateTimeOffset) when left unset.
    /// </summary>
    public DateTimeOffset? OldestQueuedEventAt { get; init; }
    public DateTimeOffset? NewestQueuedEventAt { get; init; }
    public DateTimeOffset LastHeartbeatAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
}

public sealed record UnmatchedApplicationObservationRow
{
    public required string Fingerprint { get; init; }
    public required string ProcessName { get; init; }
    public string? ExecutablePath { get; init; }
    public string? ProductName { get; init; }
    public string? FileDescription { get; init; }
    public string? CompanyName { get; init; }
    public string? SignatureStatus { get; init; }
    public string? SignerName { get; init; }
    public string? SignerThumbprint { get; init; }
    public string? CaptionName { get; init; }
    public string? ParentProcessName { get; init; }
    public string? ParentExecutablePath { get; init; }
    public DateTimeOffset FirstSeenAt { get; init; }
    public DateTimeOffset LastSeenAt { get; init; }
    public int ObservationCount { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so an initializer that omits them yields empty
    /// collections instead of null.
    /// </summary>
    public IReadOnlyList<string> SeatIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ObservationSessionIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each ancestor carries its own Depth, and the record imposes no order on this list.
    /// </summary>
    public IReadOnlyList<ProcessAncestorObservation> Ancestors { get; init; } = Array.Empty<ProcessAncestorObservation>();
}

public sealed record ProcessAncestorObservation
{
    public int Depth { get; init; }
    public int ProcessId { get; init; }
    public required string ProcessName { get; init; }
    public string? ExecutablePath { get; init; }
}
