/*
 * Immutable records that describe the sizes of a store's database and backup files, and a policy
 * package of games and rules; the property-style records must be given their path when created.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuasaZo.Shared.StoreSync;

public sealed record StoreDatabaseFileStatusSyncDto
{
    public required string DatabasePath { get; init; }
    public long DatabaseBytes { get; init; }
    public long WalBytes { get; init; }
    public long ShmBytes { get; init; }
    /// <summary>
    /// Set on its own; nothing here computes it from the database, WAL and SHM sizes.
    /// </summary>
    public long TotalBytes { get; init; }
}

public sealed record StoreBackupFileStatusSyncDto
{
    public required string BackupPath { get; init; }
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
    /// <summary>
    /// Held as plain strings, so no date format is enforced, and null when not set.
    /// </summary>
    public string? OldestBackup { get; init; }
    public string? NewestBackup { get; init; }
}

public sealed record StorePolicyPackageResponse(
    string StoreId,
    string GeneratedAt,
    IReadOnlyList<StorePolicyGameDto> Games,
    IReadOnlyList<StorePolicyRouteRuleDto> RouteRules,
    IReadOnlyList<StorePolicyPremiumRuleDto> PremiumRules);

public sealed record StorePolicyGameDto(
    string GameId,
    string DisplayName,
    string Publisher,
    string DefaultProcessName,
    IReadOnlyList<string> ProcessNames,
    IReadOnlyList<string> CaptionNames,
    string DefaultDownloadUrl,
    bool IsActive,
    string CatalogType);
