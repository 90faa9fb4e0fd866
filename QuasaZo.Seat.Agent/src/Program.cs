using System.Diagnostics;
using System.Text.Json;
using QuasaZo.Seat.Agent.Configuration;
using QuasaZo.Seat.Agent.Diagnostics;
using QuasaZo.Seat.Agent.Monitoring;
using QuasaZo.Seat.Agent.Transport;
using QuasaZo.Shared.Agent;
using QuasaZo.Shared.Diagnostics;

namespace QuasaZo.Seat.Agent;

internal static class Program
{
    private static async Task<int> Main()
    {
        var options = JsonSerializer.Deserialize<AgentOptions>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "agentsettings.json")),
            JsonSerializerOptions.Web)!;
        LocalDataLayout.MigrateAgentLegacyData(Environment.MachineName);
        using var stopping = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stopping.Cancel();
        };
        try
        {
            // A missing or short key is replaced through LAN auto-enrollment before anything runs.
            if (string.IsNullOrWhiteSpace(options.AgentApiKey) || options.AgentApiKey.Length < 16)
                options = await AgentEnrollmentClient.EnrollAsync(options, stopping.Token);
            AgentDiagnosticLog.Write($"Seat agent started. Store={options.StoreId}, Seat={options.SeatId}");
            await DiscoverRoutesAsync(options, stopping.Token);
            return 0;
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        finally
        {
            AgentDiagnosticLog.Flush();
        }
    }

    /// <summary>
    /// Once a second: the running processes that the settings list as games are the active
    /// sessions, and a session whose process is gone is completed.
    /// </summary>
    private static async Task DiscoverRoutesAsync(AgentOptions options, CancellationToken stopping)
    {
        var games = options.Games.ToDictionary(
            game => Path.GetFileNameWithoutExtension(game.ProcessName), game => game.GameId, StringComparer.OrdinalIgnoreCase);
        var sessions = new Dictionary<int, ActiveGameSession>();
        using var observer = new RouteEndpointObserver(options);
        while (!stopping.IsCancellationRequested)
        {
            var now = DateTimeOffset.UtcNow;
            var running = new HashSet<int>();
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    if (!games.TryGetValue(process.ProcessName, out var gameId)) continue;
                    running.Add(process.Id);
                    if (!sessions.ContainsKey(process.Id))
                        sessions[process.Id] = new ActiveGameSession(Guid.NewGuid().ToString("N"), process.Id, gameId, process.ProcessName);
                }
            }
            foreach (var ended in sessions.Values.Where(session => !running.Contains(session.ProcessId)).ToArray())
            {
                sessions.Remove(ended.ProcessId);
                Write(observer.CompleteSession(ended.SessionId, now));
            }
            Write(observer.Observe(sessions.Values, now));
            try { await Task.Delay(TimeSpan.FromSeconds(1), stopping); }
            catch (OperationCanceledException) { }
        }
    }

    private static void Write(IEnumerable<AgentEventItem> events)
    {
        foreach (var item in events)
            AgentDiagnosticLog.Write($"{item.EventType} {item.Payload.GetRawText()}");
    }
}
