/*
 * Immutable record describing one applied route: its path, the owning session and epoch, and its
 * lifetime.
 */
using System;

namespace QuasaZo.Seat.Agent.Routing;

public sealed record RouteLeaseInfo(
    string DestinationAddress,
    string TrafficClass,
    string ProfileId,
    string GatewayAddress,
    int InterfaceIndex,
    string OwnerSessionId,
    long AuthorityEpoch,
    bool HasContinuityToken,
    DateTimeOffset AppliedAt,
    DateTimeOffset ExpiresAt);
