/*
 * Defines the immutable records for store update commands: one describing a command's status,
 * versions and progress, and two requests, tied to a store and collector, that report an outcome
 * or interim progress.
 */
namespace QuasaZo.Shared.StoreSync;

/// <summary>
/// Times are strings here, unlike the DateTimeOffset in both requests; trailing members default to
/// null.
/// </summary>
public sealed record StoreUpdateCommandDto(
    string CommandId,
    string StoreId,
    string CommandType,
    string? TargetVersion,
    string Status,
    string? CollectorId,
    string? InstalledVersion,
    string? Message,
    string RequestedAt,
    string? StartedAt,
    string? CompletedAt,
    string? TargetAgentVersion = null,
    string? Component = null,
    string? Stage = null,
    int? ProgressPercent = null,
    string? Detail = null,
    string? UpdatedAt = null);

public sealed record StoreUpdateCommandAckRequest(
    string StoreId,
    string CollectorId,
    string Status,
    string? InstalledVersion,
    string? Message,
    DateTimeOffset ReportedAt);

/// <summary>
/// Only store, collector and ReportedAt are required.
/// </summary>
public sealed record StoreUpdateCommandHeartbeatRequest(
    string StoreId,
    string CollectorId,
    DateTimeOffset ReportedAt,
    string? Component = null,
    string? Stage = null,
    int? ProgressPercent = null,
    string? Detail = null);
