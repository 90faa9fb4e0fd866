/*
 * Holds a mutable list of route leases; each lease fixes its destination, gateway, interface and
 * applied time at creation, while owner session, authority epoch and expiry stay settable
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace QuasaZo.Seat.Agent.Routing;

public sealed class RouteLeaseState
{
    public List<RouteLease> Leases { get; init; } = [];
}

public sealed class RouteLease
{
    public required string DestinationAddress { get; init; }
    public required string GatewayAddress { get; init; }
    public required int InterfaceIndex { get; init; }
    public required string OwnerSessionId { get; set; }
    public long AuthorityEpoch { get; set; }
    public string? ContinuityTokenHash { get; init; }
    public required DateTimeOffset AppliedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// These defaults apply whenever an object initializer leaves TrafficClass or ProfileId unset.
    /// </summary>
    public string TrafficClass { get; init; } = "dynamic_game";
    public string ProfileId { get; init; } = "legacy-game-bypass";
}
