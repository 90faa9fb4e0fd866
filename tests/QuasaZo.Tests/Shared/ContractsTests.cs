/*
 * Checks the System.Text.Json wire shape of the agent contract records. Properties use snake_case
 * names, optional members left unset are written as explicit nulls, and members missing from the
 * input come back as defaults.
 */
using System.Text.Json;
using QuasaZo.Shared.Agent;

namespace QuasaZo.Tests.Shared;

public sealed class ContractsTests
{
    [Fact]
    public void SeatControlRequestsUseSnakeCaseWireNames()
    {
        // Pin and endpoint keep their default values, and the expected JSON still writes them as
        // nulls, in declaration order.
        var json = JsonSerializer.Serialize(new CreateSeatControlCommandRequest("remote_support", "key-1", RemoteSupportMaxConnections: 2));
        Assert.Equal(
            """{"operation":"remote_support","idempotency_key":"key-1","remote_support_max_connections":2,"remote_support_pin":null,"remote_support_endpoint":null}""",
            json);

        var policy = JsonSerializer.Deserialize<CreateApprovedRoutePolicyRequest>(
            """{"policy_id":"p1","game_id":"g1","destination_address":"203.0.113.7","protocol":"UDP","allowed_seat_ids":["A01"],"version":"3"}""")!;
        // remote_port and expires_at are absent from the input, so RemotePort reads back null and
        // ExpiresAt reads back its default.
        Assert.Equal(("p1", "203.0.113.7", null, default), (policy.PolicyId, policy.DestinationAddress, policy.RemotePort, policy.ExpiresAt));
        Assert.Equal(["A01"], policy.AllowedSeatIds);
    }
}
