/*
 * Immutable record of one game found by a scan; the three IDs are non-nullable strings.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record InstalledGameInventorySyncRow(
    string SeatId,
    string AgentId,
    string GameId,
    string? DisplayName,
    string? Source,
    string? ExternalId,
    string? InstallDirectory,
    string? ExecutablePath,
    DateTimeOffset ScannedAt);
