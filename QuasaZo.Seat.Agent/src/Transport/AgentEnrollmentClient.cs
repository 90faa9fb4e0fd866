/*
 * Obtains an agent API key by posting the store, seat and agent IDs to each candidate collector in
 * turn until one returns a usable key. That key is written into agentsettings.json beside the
 * executable, and a copy of the options carrying it is returned. Each failed attempt is logged,
 * and if all fail, the last error becomes the inner exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuasaZo.Seat.Agent.Configuration;
using QuasaZo.Seat.Agent.Diagnostics;

namespace QuasaZo.Seat.Agent.Transport;

/// <summary>
/// Replaces a missing/expired agentsettings.json AgentApiKey by asking a same-management-LAN
/// Collector to mint a fresh credential. The secret is persisted only after enrollment succeeds.
/// </summary>
internal static class AgentEnrollmentClient
{
    public static async Task<AgentOptions> EnrollAsync(AgentOptions options, CancellationToken cancellationToken)
    {
        // A non-empty CollectorUrls list wins; otherwise the single CollectorUrl is the only
        // candidate.
        IReadOnlyList<string> collectors = options.CollectorUrls.Count > 0 ? options.CollectorUrls : new[] { options.CollectorUrl };
        Exception? lastError = null;
        // One client with a 5-second timeout serves every attempt.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        foreach (string collector in collectors)
        {
            try
            {
                var endpoint = new Uri(new Uri(collector.TrimEnd('/') + "/"), "api/agent/enroll");
                using var response = await client.PostAsJsonAsync(endpoint, new
                {
                    options.StoreId,
                    options.SeatId,
                    options.AgentId
                }, cancellationToken);
                response.EnsureSuccessStatusCode();
                var payload = await response.Content.ReadFromJsonAsync<EnrollmentResponse>(cancellationToken)
                    ?? throw new InvalidOperationException("Collector returned an empty enrollment response.");
                // A blank key or one under 16 characters counts as a failure, so the next
                // collector is tried.
                if (string.IsNullOrWhiteSpace(payload.AgentApiKey) || payload.AgentApiKey.Length < 16)
                    throw new InvalidOperationException("Collector returned an invalid Agent credential.");
                PersistCredential(payload.AgentApiKey);
                AgentDiagnosticLog.Write($"LAN auto-enrollment completed. Collector={endpoint.Host}, Seat={options.SeatId}");
                return options with { AgentApiKey = payload.AgentApiKey };
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Caller-requested cancellation skips this handler and propagates; timeouts land
                // here.
                lastError = ex;
                AgentDiagnosticLog.Write($"LAN auto-enrollment failed. Collector={collector}, Error={ex.Message}");
            }
        }

        throw new InvalidOperationException("같은 내부망의 인증된 Collector에서 손님자리 자동인증을 받지 못했습니다.", lastError);
    }

    private static void PersistCredential(string apiKey)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "agentsettings.json");
        // With no settings file nothing is saved, but the key is still returned.
        if (!File.Exists(path)) return;

        var json = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject();
        json["agentApiKey"] = apiKey;
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The temp file is written first and then moved over the original, so the settings file is
        // not left half-written.
        File.Move(tempPath, path, true);
    }

    private sealed record EnrollmentResponse(string AgentApiKey);
}
