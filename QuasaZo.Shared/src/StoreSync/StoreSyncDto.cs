/*
 * Immutable records carrying store policy rules, sync acknowledgements and update command
 * requests; they hold data only.
 */
namespace QuasaZo.Shared.StoreSync;

/// <summary>
/// UpdatedAt stays a string here, not a parsed timestamp.
/// </summary>
public sealed record StorePolicyPremiumRuleDto(
    string RuleId,
    string StoreId,
    string GameId,
    string GameName,
    string NormalLaunchPath,
    string PremiumLaunchPath,
    string PremiumIconPath,
    bool IsPremiumEnabled,
    string UpdatedAt);

/// <summary>
/// Unlike the premium rule, GameId and GameName are nullable here.
/// </summary>
public sealed record StorePolicyRouteRuleDto(
    string RuleId,
    string StoreId,
    string? GameId,
    string? GameName,
    string SourceKind,
    string MatchValue,
    string RouteTarget,
    bool IsEnabled,
    string UpdatedAt);

/// <summary>
/// Every property is required, so an initializer that omits any of them fails to compile.
/// </summary>
public sealed record StoreSyncAck
{
    public required string AckId { get; init; }
    public required string StoreId { get; init; }
    public required string ReportType { get; init; }
    public required string PeriodKey { get; init; }
    public required string IdempotencyKey { get; init; }
    public required int ReceivedRows { get; init; }
    public required int StoredRows { get; init; }
    public required DateTimeOffset ReceivedAt { get; init; }
}

public sealed record CreateStoreUpdateCommandRequest(
    string StoreId,
    string TargetVersion,
    string? TargetAgentVersion = null);

public sealed record StoreUpdateCommandClaimRequest(
    string StoreId,
    string CollectorId);
