/*
 * Immutable records that carry collector assistance jobs, progress reports and authority lease
 * requests as plain data, with no logic; payload, checkpoint and result stay as unparsed
 * JsonElement values.
 */
using System.Text.Json;

namespace QuasaZo.Shared.StoreSync;

/// <summary>
/// The three lease fields are nullable, so a job may have no owner, instance or expiry set.
/// </summary>
public sealed record CollectorAssistanceJobDto(
    string JobId,
    string StoreId,
    string JobType,
    string RequestedByCollectorId,
    long AuthorityEpoch,
    string Status,
    string? LeaseOwner,
    string? LeaseInstanceId,
    DateTimeOffset? LeaseExpiresAt,
    JsonElement Payload,
    JsonElement? Checkpoint,
    JsonElement? Result,
    string? ErrorMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// LeaseSeconds defaults to 60 when a caller omits it.
/// </summary>
public sealed record CollectorAssistanceProgressRequest(
    string StoreId,
    string WorkerCollectorId,
    string WorkerInstanceId,
    long AuthorityEpoch,
    JsonElement? Checkpoint,
    JsonElement? Result,
    string Status,
    string ErrorMessage,
    int LeaseSeconds = 60);

/// <summary>
/// RequestedLeaseSeconds defaults to 30 when omitted.
/// </summary>
public sealed record CollectorAuthorityLeaseRequest(
    string StoreId,
    string CollectorId,
    string InstanceId,
    string ConfiguredRole,
    int Priority,
    int RequestedLeaseSeconds = 30);
