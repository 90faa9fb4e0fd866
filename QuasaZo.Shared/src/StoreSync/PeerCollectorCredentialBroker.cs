/*
 * Immutable request and response records for a collector credential exchange; StandbyIpAddress
 * defaults to null when omitted.
 */
namespace QuasaZo.Shared.StoreSync;

public sealed record PeerCollectorCredentialBrokerRequest(
    string StoreId,
    string MainCollectorId,
    string StandbyCollectorId,
    string? StandbyIpAddress = null);

public sealed record PeerCollectorCredentialBrokerResponse(
    string StoreId,
    string StoreName,
    string CentralStoreApiKey);
