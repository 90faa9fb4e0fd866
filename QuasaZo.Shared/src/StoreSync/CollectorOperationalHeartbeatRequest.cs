/*
 * Immutable positional record reporting a collector's identity, versions, operational state with
 * optional reason and expiry, and database lock metrics.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record CollectorOperationalHeartbeatRequest(
    string StoreId,
    string CollectorId,
    string CollectorRole,
    string IpAddress,
    string CollectorVersion,
    string? AgentDistributionVersion,
    string OperationalState,
    string? StateReason,
    DateTimeOffset? StateExpiresAt,
    long DatabaseLockHeldMilliseconds,
    long DatabaseLockWaiters,
    DateTimeOffset SentAt);
