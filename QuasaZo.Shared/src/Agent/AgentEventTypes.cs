/*
 * Defines the string identifiers that label agent events, covering process lifecycle, route
 * handling, launch requests, UDP observation, resource and hardware reporting, inventories and
 * environment observations. Because these are compile-time constants, their values are copied into
 * every assembly that uses them, so changing a value needs those assemblies rebuilt to stay in
 * agreement.
 */
namespace QuasaZo.Shared.Agent;

/// <summary>Well-known agent event type constants.</summary>
public static class AgentEventTypes
{
    /// <summary>
    /// Process lifecycle events: start, periodic heartbeat and end.
    /// </summary>
    public const string ProcessStarted = "process_started";
    public const string ProcessHeartbeat = "process_heartbeat";
    public const string ProcessEnded = "process_ended";

    public const string RouteRequested = "route_requested";
    public const string RouteResolved = "route_resolved";
    public const string RouteOperationResult = "route_operation_result";

    /// <summary>
    /// Each launch kind (normal, premium, installed) has a requested event and a matching resolved
    /// event.
    /// </summary>
    public const string NormalLaunchRequested = "normal_launch_requested";

    public const string NormalLaunchResolved = "normal_launch_resolved";

    public const string PremiumLaunchRequested = "premium_launch_requested";
    public const string PremiumLaunchResolved = "premium_launch_resolved";

    public const string InstalledLaunchRequested = "installed_launch_requested";
    public const string InstalledLaunchResolved = "installed_launch_resolved";

    /// <summary>Named process UDP endpoint.</summary>
    public const string RouteEndpointObserved = "route_endpoint_observed";

    /// <summary>UDP observer status.</summary>
    public const string UdpObserverStatus = "udp_observer_status";

    /// <summary>
    /// Periodic reports of resource use, sensors, inventories, topology and screen previews.
    /// </summary>
    public const string MachineResourceUsage = "machine_resource_usage";
    public const string GameResourceUsage = "game_resource_usage";
    public const string CollectorResourceUsage = "collector_resource_usage";
    public const string HardwareSensorUsage = "hardware_sensor_usage";
    public const string HardwareInventory = "hardware_inventory";
    public const string SeatScreenPreview = "seat_screen_preview";
    public const string ProcessInventory = "process_inventory";
    public const string NetworkTopology = "network_topology";
    public const string UnmatchedProcessObserved = "unmatched_process_observed";
    public const string RiotEnvironmentObserved = "riot_environment_observed";
}
