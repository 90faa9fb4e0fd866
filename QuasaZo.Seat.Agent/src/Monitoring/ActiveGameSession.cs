namespace QuasaZo.Seat.Agent.Monitoring;

/// <summary>
/// A running game process; its child processes are attributed to the same session.
/// </summary>
public sealed record ActiveGameSession(string SessionId, int ProcessId, string GameId, string ProcessName);
