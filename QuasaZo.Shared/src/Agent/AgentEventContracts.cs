/*
 * Defines immutable records for a batch of agent events sent for one store, seat and agent, and
 * for the acknowledgement that reports received, stored and duplicate counts.
 */
using System.Text.Json;

namespace QuasaZo.Shared.Agent;

public sealed record AgentEventBatchRequest
{
    public required string StoreId { get; init; }
    public required string SeatId { get; init; }
    public required string AgentId { get; init; }
    /// <summary>
    /// Defaults to the UTC time at which the record is created, unless the sender sets it.
    /// </summary>
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to an empty array, so an omitted list is not null.
    /// </summary>
    public IReadOnlyList<AgentEventItem> Events { get; init; } = Array.Empty<AgentEventItem>();
}

public sealed record AgentEventItem
{
    public required string EventId { get; init; }
    public required string EventType { get; init; }
    public DateTimeOffset OccurredAt { get; init; }
    public string? GameId { get; init; }
    public string? SessionId { get; init; }
    public string? ProcessName { get; init; }
    public JsonElement Payload { get; init; }
}

public sealed record AgentEventAck
{
    public required string AckId { get; init; }
    public required string StoreId { get; init; }
    public required string SeatId { get; init; }
    public required string AgentId { get; init; }
    public required int ReceivedCount { get; init; }
    public required int StoredCount { get; init; }
    /// <summary>
    /// Not required, so it stays zero when unset.
    /// </summary>
    public int DuplicateCount { get; init; }
    public required DateTimeOffset StoredAt { get; init; }
}
