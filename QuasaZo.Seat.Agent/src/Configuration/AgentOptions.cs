namespace QuasaZo.Seat.Agent.Configuration;

/// <summary>
/// agentsettings.json beside the program, in camelCase. Omitted route discovery settings take
/// these defaults, which lie inside RouteEndpointObserver's clamps.
/// </summary>
public sealed record AgentOptions
{
    public string StoreId { get; init; } = string.Empty;
    public string SeatId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public string? AgentApiKey { get; init; }
    public string CollectorUrl { get; init; } = string.Empty;
    /// <summary>
    /// Asked in order by LAN auto-enrollment; when empty, CollectorUrl alone is asked.
    /// </summary>
    public IReadOnlyList<string> CollectorUrls { get; init; } = [];
    /// <summary>
    /// Running processes with these names are the seat's active game sessions.
    /// </summary>
    public IReadOnlyList<AgentGameProcess> Games { get; init; } = [];
    public bool RouteDiscoveryEnabled { get; init; } = true;
    public int RouteDiscoverySampleIntervalSeconds { get; init; } = 1;
    public int RouteDiscoveryFlushIntervalSeconds { get; init; } = 10;
    public int RouteDiscoveryMaxTrackedProcesses { get; init; } = 32;
    public int RouteDiscoveryMaxEndpointsPerSession { get; init; } = 64;
    public int DestinationTrafficWindowSeconds { get; init; } = 60;
    public long DestinationTrafficThresholdBytes { get; init; } = 100L * 1024 * 1024;
}

/// <summary>
/// A game's process name, with or without ".exe", and the game id its sessions report.
/// </summary>
public sealed record AgentGameProcess(string ProcessName, string GameId);
