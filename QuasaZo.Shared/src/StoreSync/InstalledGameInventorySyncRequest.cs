/*
 * Init-only record for one collector's inventory report; the five string identifiers must be set
 * when it is constructed.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record InstalledGameInventorySyncRequest
{
    public required string StoreId { get; init; }
    public required string CollectorId { get; init; }
    public required string ReportType { get; init; }
    public required string PeriodKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public DateTimeOffset CalculatedAt { get; init; }
    /// <summary>
    /// Defaults to the UTC time the record is built, unless the initializer supplies a value.
    /// </summary>
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Both lists default to empty arrays, so they are never null unless set to null.
    /// </summary>
    public IReadOnlyList<string> ReportedSeatIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<InstalledGameInventorySyncRow> Rows { get; init; } =
        Array.Empty<InstalledGameInventorySyncRow>();
}
