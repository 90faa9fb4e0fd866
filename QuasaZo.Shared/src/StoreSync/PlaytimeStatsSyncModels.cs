/*
 * Immutable records for sending playtime stat rows; members marked required must be set in an
 * object initializer when each instance is created.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record PlaytimeStatsSyncRequest
{
    public required string StoreId { get; init; }
    public required string CollectorId { get; init; }
    public required string ReportType { get; init; }
    public required string PeriodKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public DateTimeOffset CalculatedAt { get; init; }
    /// <summary>
    /// Defaults to the UTC time the instance is created, unless an initializer overrides it.
    /// </summary>
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to an empty array, so Rows is non-null when omitted.
    /// </summary>
    public IReadOnlyList<PlaytimeStatSyncRow> Rows { get; init; } = Array.Empty<PlaytimeStatSyncRow>();
}

public sealed record PlaytimeStatSyncRow
{
    public required string GameId { get; init; }
    public string? StatHour { get; init; }
    public string? StatDate { get; init; }
    public required int SeatCount { get; init; }
    public required int SessionCount { get; init; }
    public required int DurationSeconds { get; init; }
}
