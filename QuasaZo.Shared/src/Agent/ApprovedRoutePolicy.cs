namespace QuasaZo.Shared.Agent;

/// <summary>
/// Server-approved non-secret route policy snapshot.
/// </summary>
/// <param name="PolicyId">Stable approved policy id.</param>
/// <param name="StoreId">Store the policy applies to.</param>
/// <param name="GameId">Game the policy applies to.</param>
/// <param name="DestinationAddress">Exact IPv4 destination address.</param>
/// <param name="Protocol">Exact protocol, for example TCP.</param>
/// <param name="RemotePort">Optional exact remote port.</param>
/// <param name="AllowedSeatIds">Seat ids that may use the policy.</param>
/// <param name="Version">Immutable policy version snapshot supplied by the server.</param>
/// <param name="ExpiresAt">Policy expiry.</param>
/// <param name="IsApproved">True when the policy is currently approved.</param>
/// <param name="UpdatedAt">Policy update timestamp.</param>
public sealed record ApprovedRoutePolicy(
    string PolicyId,
    string StoreId,
    string GameId,
    string DestinationAddress,
    string Protocol,
    int? RemotePort,
    IReadOnlyList<string> AllowedSeatIds,
    string Version,
    DateTimeOffset ExpiresAt,
    bool IsApproved,
    DateTimeOffset UpdatedAt);
