using System.Collections.Concurrent;
using System.Net;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace QuasaZo.Seat.Agent.Monitoring;

public sealed record UdpEndpointObservation(int ProcessId, string Address, int Port, DateTimeOffset ObservedAt);

public sealed record UdpCaptureStatus(string Status, string Message, DateTimeOffset OccurredAt);

/// <summary>
/// Endpoints, traffic and capture statuses of the tracked game processes, each drained once.
/// </summary>
public interface IUdpEndpointCapture : IDisposable
{
    void UpdateTrackedProcesses(IReadOnlyDictionary<int, ActiveGameSession> processes);
    IReadOnlyList<UdpEndpointObservation> Drain();
    IReadOnlyList<NetworkTrafficObservation> DrainTraffic();
    IReadOnlyList<UdpCaptureStatus> DrainStatuses();
}

/// <summary>
/// ETW kernel TCP/IP events: UDP sends and receives of tracked processes give endpoints and
/// traffic, TCP sends and receives give traffic. The kernel session needs Windows and
/// administrator rights; without them a single "unavailable" status says why.
/// </summary>
public sealed class UdpEtwEndpointCapture : IUdpEndpointCapture
{
    private readonly ConcurrentQueue<UdpEndpointObservation> _endpoints = new();
    private readonly ConcurrentQueue<NetworkTrafficObservation> _traffic = new();
    private readonly ConcurrentQueue<UdpCaptureStatus> _statuses = new();
    private readonly TraceEventSession? _session;
    private volatile IReadOnlyDictionary<int, ActiveGameSession> _tracked = new Dictionary<int, ActiveGameSession>();

    public UdpEtwEndpointCapture()
    {
        if (!OperatingSystem.IsWindows())
        {
            Report("unavailable", "ETW 커널 네트워크 이벤트는 Windows에서만 수집할 수 있습니다.");
            return;
        }
        if (TraceEventSession.IsElevated() != true)
        {
            Report("unavailable", "ETW 커널 세션을 시작하려면 관리자 권한이 필요합니다.");
            return;
        }
        try
        {
            _session = new TraceEventSession(KernelTraceEventParser.KernelSessionName);
            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            var kernel = _session.Source.Kernel;
            // daddr and dport name the remote end for sends and receives alike.
            kernel.UdpIpSend += data => OnPacket("udp", data.ProcessID, data.daddr, data.dport, data.size, 0, data.TimeStamp);
            kernel.UdpIpRecv += data => OnPacket("udp", data.ProcessID, data.daddr, data.dport, 0, data.size, data.TimeStamp);
            kernel.TcpIpSend += data => OnPacket("tcp", data.ProcessID, data.daddr, data.dport, data.size, 0, data.TimeStamp);
            kernel.TcpIpRecv += data => OnPacket("tcp", data.ProcessID, data.daddr, data.dport, 0, data.size, data.TimeStamp);
            var source = _session.Source;
            // Process blocks until the session is disposed.
            _ = Task.Run(() => source.Process());
            Report("started", "ETW 커널 네트워크 세션을 시작했습니다.");
        }
        catch (Exception ex)
        {
            _session?.Dispose();
            _session = null;
            Report("unavailable", "ETW 커널 세션을 시작하지 못했습니다: " + ex.Message);
        }
    }

    public void UpdateTrackedProcesses(IReadOnlyDictionary<int, ActiveGameSession> processes) => _tracked = processes;

    public IReadOnlyList<UdpEndpointObservation> Drain() => DrainQueue(_endpoints);

    public IReadOnlyList<NetworkTrafficObservation> DrainTraffic() => DrainQueue(_traffic);

    public IReadOnlyList<UdpCaptureStatus> DrainStatuses() => DrainQueue(_statuses);

    public void Dispose() => _session?.Dispose();

    private void OnPacket(string protocol, int processId, IPAddress address, int port, long sentBytes, long receivedBytes, DateTime timeStamp)
    {
        if (!_tracked.ContainsKey(processId)) return;
        var remote = address.ToString();
        var observedAt = new DateTimeOffset(timeStamp);
        if (protocol == "udp") _endpoints.Enqueue(new UdpEndpointObservation(processId, remote, port, observedAt));
        _traffic.Enqueue(new NetworkTrafficObservation(processId, protocol, remote, port, sentBytes, receivedBytes, observedAt));
    }

    private void Report(string status, string message) =>
        _statuses.Enqueue(new UdpCaptureStatus(status, message, DateTimeOffset.UtcNow));

    private static IReadOnlyList<T> DrainQueue<T>(ConcurrentQueue<T> queue)
    {
        var items = new List<T>();
        while (queue.TryDequeue(out var item)) items.Add(item);
        return items;
    }
}
