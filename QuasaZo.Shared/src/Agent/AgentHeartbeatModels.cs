/*
 * Defines the immutable messages that an agent and its API exchange. A heartbeat request carries
 * the agent's identity, version and spool and queue counters. The acknowledgement echoes that
 * identity and carries a monitoring directive. A separate request reports the installed games
 * found by a scan. Required members must be set in object initializers, and the timestamps with
 * defaults take the UTC time at which the object is constructed.
 */
using System.Runtime.CompilerServices;

namespace QuasaZo.Shared.Agent;

public sealed record AgentHeartbeatRequest
{
    public required string StoreId { get; init; }

    public required string SeatId { get; init; }

    public required string AgentId { get; init; }

    /// <summary>
    /// Evaluated when the record is constructed, so a request built early and sent later carries
    /// the construction time unless an initializer sets it.
    /// </summary>
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;

    public string AgentVersion { get; init; } = string.Empty;

    public string PolicyGeneratedAt { get; init; } = string.Empty;

    public int ActiveSessionCount { get; init; }

    public int QueuedEventCount { get; init; }

    public long SpoolBytes { get; init; }

    /// <summary>
    /// Nullable, so an unset value stays distinct from any real time.
    /// </summary>
    public DateTimeOffset? OldestQueuedEventAt { get; init; }

    public DateTimeOffset? NewestQueuedEventAt { get; init; }
}

public sealed record AgentHeartbeatAck
{
    public required string AckId { get; init; }

    public required string StoreId { get; init; }

    public required string SeatId { get; init; }

    public required string AgentId { get; init; }

    public required DateTimeOffset ReceivedAt { get; init; }

    /// <summary>
    /// Server owned monitoring state; defaults to
    /// <see cref="AgentMonitoringDirective.Inactive"/> when none is sent.
    /// </summary>
    public AgentMonitoringDirective Monitoring { get; init; } =
        AgentMonitoringDirective.Inactive;
}

public sealed record AgentMonitoringDirective
{
    /// <summary>
    /// The directive that holds when no console is recording, including for
    /// an API that predates the directive. Shared so sender and receiver
    /// agree on what "off" means.
    /// </summary>
    public static AgentMonitoringDirective Inactive { get; } = new();

    public bool ConsoleActive { get; init; }

    /// <summary>
    /// With these defaults, Inactive has ConsoleActive false, Profile "off", zero intervals and
    /// epoch, and default(DateTimeOffset) for both times.
    /// </summary>
    public string Profile { get; init; } = "off";

    public int CaptureIntervalSeconds { get; init; }

    public int ReportIntervalSeconds { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    public long TemperatureEpoch { get; init; }

    public DateTimeOffset TemperatureStartedAt { get; init; }
}

public sealed record InstalledGameInventoryRequest
{
    public required string StoreId { get; init; }

    public required string SeatId { get; init; }

    public required string AgentId { get; init; }

    public DateTimeOffset ScannedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Defaults to an empty array, so readers get an empty list rather than null when no games are
    /// given.
    /// </summary>
    public IReadOnlyList<InstalledGameInventoryItem> Games { get; init; } =
        Array.Empty<InstalledGameInventoryItem>();
}

/// <summary>
/// Positional record: equality compares all six strings by value.
/// </summary>
public sealed record InstalledGameInventoryItem(
    string GameId,
    string DisplayName,
    string Source,
    string ExternalId,
    string InstallDirectory,
    string ExecutablePath);
