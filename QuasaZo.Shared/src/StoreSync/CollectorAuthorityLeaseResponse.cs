/*
 * Immutable positional record with one collector's lease outcome: effective role, epoch, expiry,
 * active collector and reason.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record CollectorAuthorityLeaseResponse(
    string StoreId,
    string CollectorId,
    string InstanceId,
    string EffectiveRole,
    long Epoch,
    DateTimeOffset LeaseExpiresAt,
    string? ActiveCollectorId,
    string Reason);
