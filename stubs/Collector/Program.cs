// Stand-in for the store's Collector server, which is another program and not part of this code.
// It answers the two routes this code calls: GET /health (asked by the installer) and
// POST /api/agent/enroll (asked by the seat agent). Settings: CollectorRole (default "main"),
// EnrollmentStatus (default "approved") and PreferredCollectorAddress (default: this machine's
// IPv4 address in its default gateway's network), as --Name=value or environment variables.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var settings = app.Configuration;

app.MapGet("/health", () => new
{
    service = "QuasaZo.Store.Collector",
    status = "ok",
    collectorRole = settings["CollectorRole"] ?? "main",
    enrollmentStatus = settings["EnrollmentStatus"] ?? "approved",
    preferredCollectorAddress = settings["PreferredCollectorAddress"] ?? PreferredAddress(),
});

app.MapPost("/api/agent/enroll", (EnrollmentRequest request) =>
    string.IsNullOrWhiteSpace(request.StoreId) || string.IsNullOrWhiteSpace(request.SeatId) || string.IsNullOrWhiteSpace(request.AgentId)
        ? Results.BadRequest(new { error = "storeId, seatId and agentId are required." })
        : Results.Ok(new { agentApiKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) }));

app.Run();

// Like the installer: addresses whose subnet holds an IPv4 default gateway come first, sorted.
static string? PreferredAddress()
{
    var addresses = NetworkInterface.GetAllNetworkInterfaces()
        .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(network =>
        {
            var properties = network.GetIPProperties();
            var gateways = properties.GatewayAddresses.Select(item => item.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any)).ToArray();
            return properties.UnicastAddresses
                .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(item.Address) &&
                               !item.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                .Select(item => (Address: item.Address.ToString(), InGatewayNetwork: gateways.Any(gateway => InSubnet(item.Address, gateway, item.IPv4Mask))));
        })
        .ToArray();
    return (addresses.Any(item => item.InGatewayNetwork) ? addresses.Where(item => item.InGatewayNetwork) : addresses)
        .Select(item => item.Address).Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
}

static bool InSubnet(IPAddress address, IPAddress other, IPAddress mask)
{
    var (a, o, m) = (address.GetAddressBytes(), other.GetAddressBytes(), mask.GetAddressBytes());
    return a.Length == 4 && o.Length == 4 && m.Length == 4 && Enumerable.Range(0, 4).All(i => (a[i] & m[i]) == (o[i] & m[i]));
}

internal sealed record EnrollmentRequest(string? StoreId, string? SeatId, string? AgentId);
