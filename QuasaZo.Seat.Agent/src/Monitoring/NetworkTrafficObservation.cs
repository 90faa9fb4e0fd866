/*
 * Immutable value record holding one process's sent and received byte counts for a protocol,
 * address and port, timestamped when observed.
 */
namespace QuasaZo.Seat.Agent.Monitoring;

public sealed record NetworkTrafficObservation(
    int ProcessId,
    string Protocol,
    string Address,
    int Port,
    long SentBytes,
    long ReceivedBytes,
    DateTimeOffset ObservedAt);
