using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using QuasaZo.Seat.Agent.Configuration;
using QuasaZo.Seat.Agent.Transport;

namespace QuasaZo.Tests.Agent;

public sealed class AgentEnrollmentClientTests
{
    /// <summary>
    /// The client writes the key into this file beside the test binaries, so each test overwrites
    /// it first.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "agentsettings.json");

    private static AgentOptions Options(params string[] collectors) => new()
    {
        StoreId = "store-0001",
        SeatId = "A01",
        AgentId = "seat-agent-A01",
        CollectorUrls = collectors,
    };

    /// <summary>
    /// The port is closed again before returning, so a URL built on it stands for a Collector that
    /// is down.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A Collector on 127.0.0.1 that answers one enrollment with the given key and hands back the body it was sent.
    /// </summary>
    private static (string Url, Task<string> Request) Collector(string apiKey)
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        return (url, Task.Run(async () =>
        {
            using var _ = listener;
            var context = await listener.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var answer = Encoding.UTF8.GetBytes($$"""{"agentApiKey":"{{apiKey}}"}""");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
            return $"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {body}";
        }));
    }

    [Fact]
    public async Task NextCollectorEnrollsWhenTheFirstIsDownAndTheKeyIsPersisted()
    {
        File.WriteAllText(SettingsPath, """{ "storeId": "store-0001", "agentApiKey": "" }""");
        var (url, request) = Collector("0123456789abcdef-fresh");

        // The first URL has no listener, so enrolling succeeds only if the client moves on to the
        // second.
        var enrolled = await AgentEnrollmentClient.EnrollAsync(Options($"http://127.0.0.1:{FreePort()}", url), CancellationToken.None);

        Assert.Equal("0123456789abcdef-fresh", enrolled.AgentApiKey);
        // The body holds the three ids in camelCase and in this order. No key is sent.
        Assert.Equal("""POST /api/agent/enroll {"storeId":"store-0001","seatId":"A01","agentId":"seat-agent-A01"}""", await request);
        var settings = JsonNode.Parse(File.ReadAllText(SettingsPath))!;
        Assert.Equal("0123456789abcdef-fresh", (string?)settings["agentApiKey"]);
        // Other settings in the file survive when the key is written.
        Assert.Equal("store-0001", (string?)settings["storeId"]);
    }

    [Fact]
    public async Task ShortKeyIsRefusedAndFailingEveryCollectorThrows()
    {
        File.WriteAllText(SettingsPath, """{ "agentApiKey": "" }""");
        var (url, request) = Collector("too-short");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => AgentEnrollmentClient.EnrollAsync(Options(url), CancellationToken.None));

        // Awaiting the request proves the Collector was actually reached before the failure.
        await request;
        Assert.Equal("같은 내부망의 인증된 Collector에서 손님자리 자동인증을 받지 못했습니다.", error.Message);
        Assert.Equal("Collector returned an invalid Agent credential.", error.InnerException!.Message);
        // A refused key is not written to the settings file.
        Assert.Equal("", (string?)JsonNode.Parse(File.ReadAllText(SettingsPath))!["agentApiKey"]);
    }
}
