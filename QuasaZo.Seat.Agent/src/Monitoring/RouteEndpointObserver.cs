/*
 * Turns periodic samples of the network endpoints used by active game sessions into
 * route_endpoint_observed events. Each Observe call is rate-limited to one sample every one or two
 * seconds. It expands each session's root process into its descendants, then credits TCP
 * connections, UDP destinations and per-destination byte counts from those processes to the owning
 * session in a keyed aggregate table. Aggregates stay in memory until a periodic flush or
 * CompleteSession emits and removes them, adding rolling-window byte totals from a shared traffic
 * window. UDP capture status messages become separate events, and ProcessTreeSnapshot supplies the
 * parent/child process table from a Windows Toolhelp snapshot.
 */
using System.Text.Json;
using QuasaZo.Seat.Agent.Configuration;
using QuasaZo.Shared.Agent;
using QuasaZo.Shared.Routing;

namespace QuasaZo.Seat.Agent.Monitoring;

public sealed class RouteEndpointObserver : IDisposable
{
    private readonly AgentOptions _options;
    /// <summary>
    /// Takes the root process IDs and a process cap, and returns process entries keyed by process
    /// ID; MapSessionsToProcesses walks the parent links in this table.
    /// </summary>
    private readonly Func<IEnumerable<int>, int, IReadOnlyDictionary<int, ProcessTreeEntry>> _processSnapshot;
    private readonly Func<IReadOnlyList<TcpEndpoint>> _tcpSnapshot;
    private readonly IUdpEndpointCapture _udpCapture;
    /// <summary>
    /// One entry per distinct session, protocol, process, address and port; the per-session cap
    /// counts entries across all protocols and processes of that session.
    /// </summary>
    private readonly Dictionary<EndpointKey, EndpointAggregate> _aggregates = [];
    private readonly DestinationTrafficWindow _trafficWindow;
    /// <summary>
    /// Both schedules start at MinValue, so the first Observe call both samples and flushes.
    /// </summary>
    private DateTimeOffset _nextSampleAt = DateTimeOffset.MinValue;
    private DateTimeOffset _nextFlushAt = DateTimeOffset.MinValue;

    public RouteEndpointObserver(
        AgentOptions options,
        Func<IEnumerable<int>, int, IReadOnlyDictionary<int, ProcessTreeEntry>>? processSnapshot = null,
        Func<IReadOnlyList<TcpEndpoint>>? tcpSnapshot = null,
        IUdpEndpointCapture? udpCapture = null)
    {
        _options = options;
        _processSnapshot = processSnapshot ?? ProcessTreeSnapshot.Capture;
        _tcpSnapshot = tcpSnapshot ?? TcpConnectionSnapshot.Capture;
        // The UDP capture is disposed by this observer in Dispose, including an injected one.
        _udpCapture = udpCapture ?? new UdpEtwEndpointCapture();
        // The capacity is tracked processes times endpoints per session, kept within 64 to 65,536;
        // for example 32 processes and 16 endpoints give 512.
        _trafficWindow = new DestinationTrafficWindow(
            TimeSpan.FromSeconds(Math.Clamp(options.DestinationTrafficWindowSeconds, 10, 300)),
            Math.Clamp(options.DestinationTrafficThresholdBytes, 1_048_576L, 1_073_741_824L),
            Math.Clamp(options.RouteDiscoveryMaxTrackedProcesses * options.RouteDiscoveryMaxEndpointsPerSession, 64, 65_536));
    }

    public IReadOnlyList<AgentEventItem> Observe(IEnumerable<ActiveGameSession> activeSessions, DateTimeOffset now)
    {
        // While discovery is off, the UDP capture is told to track nothing; existing aggregates
        // are neither flushed nor cleared here.
        if (!_options.RouteDiscoveryEnabled)
        {
            _udpCapture.UpdateTrackedProcesses(new Dictionary<int, ActiveGameSession>());
            return [];
        }
        if (now < _nextSampleAt) return [];
        // The configured interval is forced into 1 to 2 seconds, so a setting of 5 samples every 2
        // seconds and 0 samples every second.
        _nextSampleAt = now.AddSeconds(Math.Clamp(_options.RouteDiscoverySampleIntervalSeconds, 1, 2));

        var sessions = activeSessions.ToArray();
        if (sessions.Length == 0)
        {
            // With no sessions, tracking is cleared but due flushes and status events still go
            // out, so aggregates from ended sessions are eventually emitted.
            _udpCapture.UpdateTrackedProcesses(new Dictionary<int, ActiveGameSession>());
            return Combine(FlushDue(now), CreateStatusEvents());
        }

        var maxProcesses = Math.Clamp(_options.RouteDiscoveryMaxTrackedProcesses, 1, 512);
        var processTree = _processSnapshot(sessions.Select(static x => x.ProcessId), maxProcesses);
        // Every TCP endpoint, UDP observation and traffic record below is kept only if its process
        // is in this map.
        var processToSession = MapSessionsToProcesses(sessions, processTree, maxProcesses);
        _udpCapture.UpdateTrackedProcesses(processToSession);
        foreach (var endpoint in _tcpSnapshot())
        {
            if (!processToSession.TryGetValue(endpoint.ProcessId, out var session)) continue;
            var maxPerSession = Math.Clamp(_options.RouteDiscoveryMaxEndpointsPerSession, 1, 4096);
            // An endpoint is admitted while its session holds fewer than the cap or when this
            // exact key is already tracked, so existing entries keep updating after the cap is
            // reached.
            if (!_aggregates.Keys.Any(x => x.SessionId == session.SessionId)
                || _aggregates.Keys.Count(x => x.SessionId == session.SessionId) < maxPerSession
                || _aggregates.ContainsKey(new EndpointKey(session.SessionId, "tcp", endpoint.ProcessId, endpoint.Address, endpoint.Port)))
            {
                AddObservation(session, processTree, "tcp", endpoint.ProcessId, endpoint.Address, endpoint.Port, now);
            }
        }
        // UDP destination observations carry no byte counts and use the capture's own timestamp
        // rather than now.
        foreach (var observation in _udpCapture.Drain())
        {
            if (!processToSession.TryGetValue(observation.ProcessId, out var session)) continue;
            AddObservation(session, processTree, "udp", observation.ProcessId, observation.Address, observation.Port, observation.ObservedAt);
        }
        foreach (var observation in _udpCapture.DrainTraffic())
        {
            if (!processToSession.TryGetValue(observation.ProcessId, out var session)) continue;
            AddObservation(session, processTree, observation.Protocol, observation.ProcessId, observation.Address, observation.Port, observation.ObservedAt, observation.SentBytes, observation.ReceivedBytes);
            // The session ID is passed as the group identity, and Flush looks up the window
            // snapshot by session ID and address.
            _trafficWindow.Observe(new DestinationTrafficSample(
                session.SessionId,
                observation.ProcessId,
                observation.Address,
                observation.SentBytes,
                observation.ReceivedBytes,
                observation.ObservedAt));
        }
        return Combine(FlushDue(now), CreateStatusEvents());
    }

    /// <summary>
    /// Emits and removes every aggregate of the given session immediately, whatever the flush
    /// schedule.
    /// </summary>
    public IReadOnlyList<AgentEventItem> CompleteSession(string sessionId, DateTimeOffset now) => Flush(now, sessionId);

    private IReadOnlyList<AgentEventItem> CreateStatusEvents() =>
        _udpCapture.DrainStatuses().Select(status => new AgentEventItem
        {
            EventId = Guid.NewGuid().ToString("N"),
            EventType = "udp_observer_status",
            OccurredAt = status.OccurredAt,
            Payload = JsonSerializer.SerializeToElement(new { Status = status.Status, Message = status.Message, IsDiagnostic = false })
        }).ToArray();

    /// <summary>
    /// Returns one input unchanged when the other is empty, so the usual case with no events
    /// allocates no new list.
    /// </summary>
    private static IReadOnlyList<AgentEventItem> Combine(IReadOnlyList<AgentEventItem> first, IReadOnlyList<AgentEventItem> second) =>
        first.Count == 0 ? second : second.Count == 0 ? first : [.. first, .. second];

    private IReadOnlyList<AgentEventItem> FlushDue(DateTimeOffset now)
    {
        // The next flush time advances even when nothing is flushed, giving a fixed cadence of 5
        // to 15 seconds.
        if (now < _nextFlushAt) return [];
        _nextFlushAt = now.AddSeconds(Math.Clamp(_options.RouteDiscoveryFlushIntervalSeconds, 5, 15));
        return Flush(now, null);
    }

    private IReadOnlyList<AgentEventItem> Flush(DateTimeOffset now, string? sessionId)
    {
        // A null sessionId selects all aggregates, so a scheduled flush emits every session's
        // endpoints.
        var completed = _aggregates.Where(x => sessionId is null || x.Key.SessionId == sessionId).ToArray();
        if (completed.Length == 0) return [];
        // Rolling-window totals are taken once per flush and shared by all events in it.
        var traffic = _trafficWindow.Snapshot(now).ToDictionary(x => (x.ProcessGroupId, x.DestinationAddress));
        var events = new List<AgentEventItem>(completed.Length);
        foreach (var item in completed)
        {
            // Removing the aggregate resets it, so a later sighting of the same endpoint starts a
            // new aggregate with a fresh FirstSeenAt and zero counters.
            _aggregates.Remove(item.Key);
            var value = item.Value;
            events.Add(new AgentEventItem
            {
                EventId = Guid.NewGuid().ToString("N"),
                EventType = "route_endpoint_observed",
                OccurredAt = now,
                GameId = value.Session.GameId,
                SessionId = value.Session.SessionId,
                ProcessName = value.ProcessName,
                Payload = JsonSerializer.SerializeToElement(new
                {
                    SourceAgentId = "seat-agent",
                    value.Protocol,
                    DestinationAddress = value.Address,
                    DestinationPort = value.Port,
                    ProcessId = item.Key.ProcessId,
                    value.FirstSeenAt,
                    value.LastSeenAt,
                    value.ObservationCount,
                    value.SentBytes,
                    value.ReceivedBytes,
                    Bytes = SaturatingAdd(value.SentBytes, value.ReceivedBytes),
                    WindowSeconds = Math.Clamp(_options.DestinationTrafficWindowSeconds, 10, 300),
                    RollingWindowBytes = traffic.TryGetValue((value.Session.SessionId, value.Address), out var aggregate) ? aggregate.TotalBytes : 0L,
                    RollingWindowThresholdReached = aggregate?.ThresholdReached ?? false,
                    IsDiagnostic = false
                })
            });
        }
        return events;
    }

    /// <summary>
    /// Seeds the map with each session's root process; when two sessions share a root, the first
    /// keeps it. Then it repeats passes over the process table, giving each unmapped process whose
    /// parent is mapped its parent's session, until a pass adds nothing or the cap is hit.
    /// Repeating makes the walk independent of enumeration order: with root 100, child 200 and
    /// grandchild 300 listed before 200, the first pass adds 200 and the second adds 300.
    /// </summary>
    private static Dictionary<int, ActiveGameSession> MapSessionsToProcesses(
        IReadOnlyList<ActiveGameSession> sessions,
        IReadOnlyDictionary<int, ProcessTreeEntry> processes,
        int maxProcesses)
    {
        var result = new Dictionary<int, ActiveGameSession>();
        foreach (var session in sessions) result.TryAdd(session.ProcessId, session);
        var changed = true;
        while (changed && result.Count < maxProcesses)
        {
            changed = false;
            foreach (var process in processes.Values)
            {
                if (result.ContainsKey(process.ProcessId) || !result.TryGetValue(process.ParentProcessId, out var session)) continue;
                result[process.ProcessId] = session;
                changed = true;
                if (result.Count >= maxProcesses) break;
            }
        }
        return result;
    }

    private void AddObservation(
        ActiveGameSession session,
        IReadOnlyDictionary<int, ProcessTreeEntry> processes,
        string protocol,
        int processId,
        string address,
        int port,
        DateTimeOffset observedAt,
        long sentBytes = 0,
        long receivedBytes = 0)
    {
        var maxPerSession = Math.Clamp(_options.RouteDiscoveryMaxEndpointsPerSession, 1, 4096);
        var key = new EndpointKey(session.SessionId, protocol, processId, address, port);
        // A new key is refused once its session already holds the capped number of endpoints.
        if (!_aggregates.ContainsKey(key) && _aggregates.Keys.Count(x => x.SessionId == session.SessionId) >= maxPerSession) return;
        if (!_aggregates.TryGetValue(key, out var value))
        {
            value = new EndpointAggregate
            {
                Session = session,
                ProcessName = processes.TryGetValue(processId, out var process) ? process.ProcessName : session.ProcessName,
                Protocol = protocol,
                Address = address,
                Port = port,
                FirstSeenAt = observedAt
            };
            _aggregates[key] = value;
        }
        value.LastSeenAt = observedAt;
        value.ObservationCount++;
        // Negative byte counts are treated as zero, which also keeps SaturatingAdd's right operand
        // non-negative.
        value.SentBytes = SaturatingAdd(value.SentBytes, Math.Max(0, sentBytes));
        value.ReceivedBytes = SaturatingAdd(value.ReceivedBytes, Math.Max(0, receivedBytes));
    }

    /// <summary>
    /// Clamps at long.MaxValue instead of wrapping; it relies on right being non-negative, as both
    /// callers ensure.
    /// </summary>
    private static long SaturatingAdd(long left, long right) =>
        left > long.MaxValue - right ? long.MaxValue : left + right;

    public void Dispose() => _udpCapture.Dispose();

    private readonly record struct EndpointKey(string SessionId, string Protocol, int ProcessId, string Address, int Port);

    private sealed class EndpointAggregate
    {
        public required ActiveGameSession Session { get; init; }
        public required string ProcessName { get; init; }
        public required string Protocol { get; init; }
        public required string Address { get; init; }
        public required int Port { get; init; }
        public required DateTimeOffset FirstSeenAt { get; init; }
        public DateTimeOffset LastSeenAt { get; set; }
        public int ObservationCount { get; set; }
        public long SentBytes { get; set; }
        public long ReceivedBytes { get; set; }
    }
}

/// <summary>
/// One row of the process table, linking a process to its parent and holding its executable name.
/// </summary>
public sealed record ProcessTreeEntry(int ProcessId, int ParentProcessId, string ProcessName);

/// <summary>
/// On Windows the snapshot contains every process in the system, keyed by process ID; the root IDs
/// only decide whether to capture at all.
/// </summary>
public static class ProcessTreeSnapshot
{
    private const uint SnapshotProcesses = 0x0000_0002;

    /// <summary>
    /// Mirrors the Win32 PROCESSENTRY32W layout; ExecutableFile is a fixed 260-character buffer.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(
        System.Runtime.InteropServices.LayoutKind.Sequential,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExecutableFile;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public static IReadOnlyDictionary<int, ProcessTreeEntry> Capture(IEnumerable<int> rootProcessIds, int maxProcesses)
    {
        // Off Windows the table is empty, so sessions map only to their root processes.
        if (!OperatingSystem.IsWindows()) return new Dictionary<int, ProcessTreeEntry>();
        var roots = rootProcessIds.ToHashSet();
        if (roots.Count == 0) return new Dictionary<int, ProcessTreeEntry>();

        var result = new Dictionary<int, ProcessTreeEntry>();
        var snapshot = CreateToolhelp32Snapshot(SnapshotProcesses, 0);
        // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE, which is -1, not
        // zero.
        if (snapshot == IntPtr.Zero - 1) return result;
        try
        {
            // Process32First requires Size to hold the structure's size before the call.
            var entry = new ProcessEntry32 { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snapshot, ref entry)) return result;
            do
            {
                // Only the file name without extension is kept, so game.exe becomes game.
                result[(int)entry.ProcessId] = new ProcessTreeEntry((int)entry.ProcessId, (int)entry.ParentProcessId, Path.GetFileNameWithoutExtension(entry.ExecutableFile));
            } while (Process32Next(snapshot, ref entry));
            return result;
        }
        finally { CloseHandle(snapshot); }
    }
}
