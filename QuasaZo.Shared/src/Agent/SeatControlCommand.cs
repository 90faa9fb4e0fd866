/*
 * Immutable request records whose properties System.Text.Json reads and writes under fixed
 * snake_case names, so renaming a C# property leaves the JSON field names unchanged.
 */
using System.Text.Json.Serialization;

namespace QuasaZo.Shared.Agent;

/// <summary>
/// The three remote-support fields default to null, so callers can omit them; with default
/// serializer options they are still written as JSON nulls.
/// </summary>
public sealed record CreateSeatControlCommandRequest(
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("remote_support_max_connections")] int? RemoteSupportMaxConnections = null,
    [property: JsonPropertyName("remote_support_pin")] string? RemoteSupportPin = null,
    [property: JsonPropertyName("remote_support_endpoint")] string? RemoteSupportEndpoint = null);

public sealed record CreateRouteDryRunCommandRequest(
    [property: JsonPropertyName("seat_id")] string SeatId,
    [property: JsonPropertyName("policy_id")] string PolicyId,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey);

/// <summary>
/// RemotePort is nullable but has no default, so every caller must pass it, even as null; ExpiresAt
/// serializes as an ISO 8601 string that keeps its offset.
/// </summary>
public sealed record CreateApprovedRoutePolicyRequest(
    [property: JsonPropertyName("policy_id")] string PolicyId,
    [property: JsonPropertyName("game_id")] string GameId,
    [property: JsonPropertyName("destination_address")] string DestinationAddress,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("remote_port")] int? RemotePort,
    [property: JsonPropertyName("allowed_seat_ids")] IReadOnlyList<string> AllowedSeatIds,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
