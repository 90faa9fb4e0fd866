namespace QuasaZo.Shared.Agent;

/// <summary>
/// Route command delivered from the store server to a store-side agent.
/// </summary>
/// <param name="CommandId">Unique command identifier.</param>
/// <param name="StoreId">Store target for the command.</param>
/// <param name="SeatId">Seat target for the command.</param>
/// <param name="Operation">Operation name such as Arm or Abort.</param>
/// <param name="DestinationAddress">IP address selected by the server.</param>
/// <param name="OwnerSessionId">Continuity owner session id for fencing.</param>
/// <param name="AuthorityEpoch">Monotonically increasing seat epoch.</param>
/// <param name="DryRun">True when the agent must only validate and describe changes.</param>
/// <param name="GameId">Game identifier selected for this route command.</param>
/// <param name="PolicyId">Approved route policy identifier.</param>
/// <param name="PolicyVersion">Approved route policy version.</param>
/// <param name="ContinuityTokenEnvelope">Signed continuity token envelope if this command is apply-capable.</param>
/// <param name="ExpiresAt">Time after which the agent must reject the command.</param>
public sealed record AgentRouteCommand(
    string CommandId,
    string StoreId,
    string SeatId,
    string Operation,
    string DestinationAddress,
    string OwnerSessionId,
    long AuthorityEpoch,
    bool DryRun,
    string? GameId,
    string? PolicyId,
    string? PolicyVersion,
    string? ContinuityTokenEnvelope,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Agent result for an authority route command.
/// </summary>
/// <param name="StoreId">Store id echoed by the agent.</param>
/// <param name="SeatId">Seat id echoed by the agent.</param>
/// <param name="AgentId">Stable agent id.</param>
/// <param name="Succeeded">True when command execution succeeded or idempotently no-oped.</param>
/// <param name="Changed">True when the local route changed.</param>
/// <param name="Reason">Stable reason identifier, not localized prose.</param>
/// <param name="Detail">Bounded diagnostic detail.</param>
/// <param name="CompletedAt">Completion timestamp.</param>
public sealed record AgentRouteCommandResultRequest(
    string StoreId,
    string SeatId,
    string AgentId,
    bool Succeeded,
    bool Changed,
    string Reason,
    string Detail,
    DateTimeOffset CompletedAt);
