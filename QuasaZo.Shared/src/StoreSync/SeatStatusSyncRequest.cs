/*
 * Carries one batch of seat status rows for a store, report type and period, plus observed
 * applications that matched nothing, tagged with an idempotency key.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record SeatStatusSyncRequest
{
    public required string StoreId { get; init; }
    public required string CollectorId { get; init; }
    public required string ReportType { get; init; }
    public required string PeriodKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public DateTimeOffset CalculatedAt { get; init; }
    /// <summary>
    /// SentAt takes the current UTC time when the record is created unless set, while CalculatedAt
    /// stays at its default value unless given.
    /// </summary>
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<SeatStatusSyncRow> Rows { get; init; } = Array.Empty<SeatStatusSyncRow>();
    public IReadOnlyList<UnmatchedApplicationObservationRow> UnmatchedApplications { get; init; } = Array.Empty<UnmatchedApplicationObservationRow>();
}
