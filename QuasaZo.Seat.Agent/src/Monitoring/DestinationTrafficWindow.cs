namespace QuasaZo.Seat.Agent.Monitoring;

public sealed record DestinationTrafficSample(
    string ProcessGroupId,
    int ProcessId,
    string DestinationAddress,
    long SentBytes,
    long ReceivedBytes,
    DateTimeOffset ObservedAt);

public sealed record DestinationTrafficAggregate(
    string ProcessGroupId,
    string DestinationAddress,
    long TotalBytes,
    bool ThresholdReached);

/// <summary>
/// Rolling byte totals per process group and destination over the last window. At most capacity
/// keys are kept; a new key beyond that drops the key seen least recently.
/// </summary>
public sealed class DestinationTrafficWindow(TimeSpan window, long thresholdBytes, int capacity)
{
    private readonly Dictionary<(string ProcessGroupId, string DestinationAddress), Queue<DestinationTrafficSample>> _samples = [];

    public void Observe(DestinationTrafficSample sample)
    {
        var key = (sample.ProcessGroupId, sample.DestinationAddress);
        if (!_samples.TryGetValue(key, out var samples))
        {
            while (_samples.Count >= capacity)
                _samples.Remove(_samples.MinBy(x => x.Value.Max(item => item.ObservedAt)).Key);
            _samples[key] = samples = new Queue<DestinationTrafficSample>();
        }
        samples.Enqueue(sample);
    }

    /// <summary>
    /// Samples older than the window before now are dropped first; a key left empty is removed.
    /// </summary>
    public IReadOnlyList<DestinationTrafficAggregate> Snapshot(DateTimeOffset now)
    {
        var oldest = now - window;
        var result = new List<DestinationTrafficAggregate>(_samples.Count);
        foreach (var (key, samples) in _samples.ToArray())
        {
            while (samples.Count > 0 && samples.Peek().ObservedAt <= oldest) samples.Dequeue();
            if (samples.Count == 0)
            {
                _samples.Remove(key);
                continue;
            }
            var total = samples.Sum(x => Math.Max(0, x.SentBytes) + Math.Max(0, x.ReceivedBytes));
            result.Add(new DestinationTrafficAggregate(key.ProcessGroupId, key.DestinationAddress, total, total >= thresholdBytes));
        }
        return result;
    }
}
