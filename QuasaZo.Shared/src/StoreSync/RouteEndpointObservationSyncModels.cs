/*
 * Carries one batch of route endpoint observations from a collector for a store, report type and
 * period, tagged with an idempotency key; each row is one remote address and port seen for a
 * process and game, with first and last sighting, count and byte totals.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record RouteEndpointObservationSyncRequest
{
    public required string StoreId { get; init; }
    public required string CollectorId { get; init; }
    public required string ReportType { get; init; }
    public required string PeriodKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public DateTimeOffset CalculatedAt { get; init; }
    /// <summary>
    /// Rows defaults to an empty array, so a request built without rows has an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<RouteEndpointObservationSyncRow> Rows { get; init; } = Array.Empty<RouteEndpointObservationSyncRow>();
}

/// <summary>
/// The byte totals and DownloadCandidate default to zero and false, so callers may leave them out.
/// </summary>
public sealed record RouteEndpointObservationSyncRow(
    string GameId,
    string ProcessName,
    string Protocol,
    string RemoteAddress,
    int RemotePort,
    DateTimeOffset FirstSeenAt,
    DateTimeOffset LastSeenAt,
    long ObservationCount,
    string LastSeatId,
    long SentBytes = 0,
    long ReceivedBytes = 0,
    long WindowTotalBytes = 0,
    bool DownloadCandidate = false);
