using System.Text.Json;
using QuasaZo.Seat.Agent.Configuration;
using QuasaZo.Seat.Agent.Monitoring;
using QuasaZo.Shared.Agent;

namespace QuasaZo.Tests.Agent;

public sealed class RouteEndpointObserverTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
    private static readonly ActiveGameSession Game = new("session-1", 100, "game-1", "game");
    private static readonly ActiveGameSession OtherGame = new("session-2", 200, "game-2", "other");

    /// <summary>
    /// Each Drain returns the pending items and clears them, so any item reaches the observer once.
    /// </summary>
    private sealed class FakeCapture : IUdpEndpointCapture
    {
        public IReadOnlyDictionary<int, ActiveGameSession> Tracked = new Dictionary<int, ActiveGameSession>();
        public List<UdpEndpointObservation> Endpoints = [];
        public List<NetworkTrafficObservation> Traffic = [];
        public List<UdpCaptureStatus> Statuses = [];
        public void UpdateTrackedProcesses(IReadOnlyDictionary<int, ActiveGameSession> processes) => Tracked = processes;
        public IReadOnlyList<UdpEndpointObservation> Drain() => Take(Endpoints);
        public IReadOnlyList<NetworkTrafficObservation> DrainTraffic() => Take(Traffic);
        public IReadOnlyList<UdpCaptureStatus> DrainStatuses() => Take(Statuses);
        public void Dispose() { }
        private static List<T> Take<T>(List<T> items) { var copy = items.ToList(); items.Clear(); return copy; }
    }

    /// <summary>
    /// Process 101 is a child of 100, so its connections belong to the game session. Process 300
    /// hangs off process 1 and does not.
    /// </summary>
    private static RouteEndpointObserver Observer(FakeCapture capture, IReadOnlyList<TcpEndpoint> tcp, AgentOptions? options = null) =>
        new(options ?? new AgentOptions { DestinationTrafficThresholdBytes = 1_048_576 },
            (_, _) => new Dictionary<int, ProcessTreeEntry>
            {
                [101] = new(101, 100, "game-helper"),
                [300] = new(300, 1, "explorer"),
            },
            () => tcp,
            capture);

    private static JsonElement Payload(IEnumerable<AgentEventItem> events, string protocol) =>
        events.Single(e => e.Payload.GetProperty("Protocol").GetString() == protocol).Payload;

    [Fact]
    public void SessionEndpointsAndTrafficBecomeRouteEndpointEvents()
    {
        var capture = new FakeCapture();
        // The endpoint plus two traffic samples to the same destination give an ObservationCount
        // of 3.
        capture.Endpoints.Add(new(100, "198.51.100.7", 7777, Start.AddSeconds(-1)));
        capture.Traffic.Add(new(100, "udp", "198.51.100.7", 7777, 600_000, 300_000, Start.AddSeconds(-1)));
        capture.Traffic.Add(new(100, "udp", "198.51.100.7", 7777, 100_000, 100_000, Start));
        using var observer = Observer(capture, [new(101, "203.0.113.10", 443), new(300, "192.0.2.50", 443)]);

        var events = observer.Observe([Game], Start);

        Assert.Equal([100, 101], capture.Tracked.Keys.Order());
        // The connection of process 300 produces no event because that process is outside the
        // game's tree.
        Assert.Equal(2, events.Count);
        Assert.All(events, e => Assert.Equal(("route_endpoint_observed", "game-1", "session-1"), (e.EventType, e.GameId, e.SessionId)));
        var tcp = Payload(events, "tcp");
        Assert.Equal(("203.0.113.10", 443, 101, 1), (tcp.GetProperty("DestinationAddress").GetString(), tcp.GetProperty("DestinationPort").GetInt32(), tcp.GetProperty("ProcessId").GetInt32(), tcp.GetProperty("ObservationCount").GetInt32()));
        Assert.Equal("game-helper", events.Single(e => e.Payload.GetProperty("Protocol").GetString() == "tcp").ProcessName);
        var udp = Payload(events, "udp");
        Assert.Equal(3, udp.GetProperty("ObservationCount").GetInt32());
        // Sent 600,000+100,000=700,000 and received 300,000+100,000=400,000 give 1,100,000. That
        // exceeds the 1,048,576 threshold.
        Assert.Equal((700_000, 400_000, 1_100_000), (udp.GetProperty("SentBytes").GetInt64(), udp.GetProperty("ReceivedBytes").GetInt64(), udp.GetProperty("Bytes").GetInt64()));
        Assert.Equal(1_100_000, udp.GetProperty("RollingWindowBytes").GetInt64());
        Assert.True(udp.GetProperty("RollingWindowThresholdReached").GetBoolean());
        // The TCP endpoint carries no byte samples, so it never reaches the threshold.
        Assert.False(tcp.GetProperty("RollingWindowThresholdReached").GetBoolean());
    }

    [Fact]
    public void EndpointsPerSessionAreCapped()
    {
        using var observer = Observer(new FakeCapture(),
            [new(100, "203.0.113.1", 443), new(100, "203.0.113.2", 443), new(100, "203.0.113.3", 443)],
            new AgentOptions { RouteDiscoveryMaxEndpointsPerSession = 2 });

        var events = observer.Observe([Game], Start);

        // The cap keeps the first endpoints in the order they were seen.
        Assert.Equal(["203.0.113.1", "203.0.113.2"], events.Select(e => e.Payload.GetProperty("DestinationAddress").GetString()));
    }

    [Fact]
    public void CompletingASessionFlushesOnlyThatSession()
    {
        var capture = new FakeCapture();
        using var observer = Observer(capture, [new(100, "203.0.113.1", 443), new(200, "203.0.113.2", 443)]);
        // With no active session, open connections produce nothing.
        Assert.Empty(observer.Observe([], Start));

        Assert.Empty(observer.Observe([Game, OtherGame], Start.AddSeconds(2)));
        var completed = observer.CompleteSession("session-1", Start.AddSeconds(3));

        Assert.Equal("session-1", Assert.Single(completed).SessionId);
        // session-2 is no longer in the active list here, and only its pending endpoint comes out.
        // session-1 was already flushed by CompleteSession.
        Assert.Equal("session-2", Assert.Single(observer.Observe([], Start.AddSeconds(10))).SessionId);
    }

    [Fact]
    public void DisabledDiscoveryStopsTrackingAndCaptureStatusesBecomeEvents()
    {
        var capture = new FakeCapture { Tracked = new Dictionary<int, ActiveGameSession> { [100] = Game } };
        capture.Statuses.Add(new("unavailable", "관리자 권한 필요", Start));
        using (var disabled = Observer(capture, [new(100, "203.0.113.1", 443)], new AgentOptions { RouteDiscoveryEnabled = false }))
            Assert.Empty(disabled.Observe([Game], Start));
        // Disabling clears the processes tracked on the capture, even ones set before the observer
        // existed.
        Assert.Empty(capture.Tracked);

        using var observer = Observer(capture, []);
        // The status is still pending, so the disabled observer did not drain it.
        var status = Assert.Single(observer.Observe([], Start));

        Assert.Equal(AgentEventTypes.UdpObserverStatus, status.EventType);
        Assert.Equal("unavailable", status.Payload.GetProperty("Status").GetString());
        Assert.Equal("관리자 권한 필요", status.Payload.GetProperty("Message").GetString());
    }

    [Fact]
    public void TrafficWindowDropsOldSamplesAndKeepsAtMostCapacityKeys()
    {
        // The window is 10 seconds, the threshold 100 bytes and the capacity 2 destination keys.
        var window = new DestinationTrafficWindow(TimeSpan.FromSeconds(10), 100, capacity: 2);
        window.Observe(new("s1", 1, "198.51.100.1", 80, 0, Start));
        window.Observe(new("s1", 1, "198.51.100.1", 30, 10, Start.AddSeconds(5)));
        // Samples may arrive out of time order. This one is older than the previous sample.
        window.Observe(new("s2", 2, "198.51.100.2", 5, 5, Start.AddSeconds(1)));
        window.Observe(new("s1", 1, "198.51.100.3", 50, 50, Start.AddSeconds(6)));

        // At Start+10 the sample from Start is 10 seconds old and drops out, leaving 30+10=40 for
        // .1. s2 is still inside the window but was evicted when a third key came in, since its
        // latest sample is the oldest. For .3, 50+50=100 counts as reaching the threshold.
        var snapshot = window.Snapshot(Start.AddSeconds(10));

        Assert.Equal(
            [new DestinationTrafficAggregate("s1", "198.51.100.1", 40, false), new DestinationTrafficAggregate("s1", "198.51.100.3", 100, true)],
            snapshot.OrderBy(x => x.DestinationAddress));
    }
}
