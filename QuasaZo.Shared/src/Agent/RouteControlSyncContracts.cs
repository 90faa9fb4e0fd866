/*
 * Declares the stored route-command record, the full snapshot sent from master to store server,
 * and a helper that encrypts route secrets with AES-GCM. Protect and Unprotect must be given the
 * same key material and purpose. The key is the SHA-256 hash of a fixed prefix plus the key
 * material, and the purpose is bound as associated data, so a mismatch in either makes decryption
 * throw instead of returning text.
 */
namespace QuasaZo.Shared.Agent;

using System.Security.Cryptography;
using System.Text;

/// <summary>Authoritative route-operation record retained for seat replay.</summary>
public sealed record RouteCommandRecord(
    string CommandId,
    string StoreId,
    string SeatId,
    string Operation,
    string DestinationAddress,
    long AuthorityEpoch,
    bool DryRun,
    string GameId,
    string PolicyId,
    string PolicyVersion,
    string IdempotencyKey,
    string ContinuityTokenProtected,
    string Status,
    int AttemptCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? CompletedAt,
    string ResultReason,
    string ResultDetail);

/// <summary>Full master-to-storeserver control-plane snapshot.</summary>
public sealed record RouteControlReplicationSnapshot(
    string StoreId,
    long AuthorityEpoch,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<ApprovedRoutePolicy> Policies,
    IReadOnlyList<RouteCommandRecord> Commands);

/// <summary>Protects transient route material inside encrypted authoritative store documents.</summary>
public static class RouteSecretProtector
{
    /// <summary>
    /// Uses a fresh random 12-byte nonce for each call, so the same secret gives a different
    /// envelope each time. The output is "v1." then the base64 nonce, tag and ciphertext joined by
    /// dots. The ciphertext is as long as the secret's UTF-8 bytes.
    /// </summary>
    public static string Protect(string secret, string keyMaterial, string purpose)
    {
        Validate(keyMaterial, purpose);
        var key = DeriveKey(keyMaterial);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var plaintext = Encoding.UTF8.GetBytes(secret);
        var ciphertext = new byte[plaintext.Length];
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes(purpose));
        // Clears the byte copy of the plaintext; the secret string itself is not affected.
        CryptographicOperations.ZeroMemory(plaintext);
        return $"v1.{Convert.ToBase64String(nonce)}.{Convert.ToBase64String(tag)}.{Convert.ToBase64String(ciphertext)}";
    }

    public static string Unprotect(string envelope, string keyMaterial, string purpose)
    {
        Validate(keyMaterial, purpose);
        // Base64 text never contains a dot, so a valid envelope splits into exactly four parts.
        // The limit of 4 keeps any extra dots inside the last part.
        var parts = envelope.Split('.', 4);
        if (parts.Length != 4 || parts[0] != "v1")
        {
            throw new CryptographicException("The route secret envelope is invalid.");
        }

        var nonce = Convert.FromBase64String(parts[1]);
        var tag = Convert.FromBase64String(parts[2]);
        var ciphertext = Convert.FromBase64String(parts[3]);
        var plaintext = new byte[ciphertext.Length];
        // The tag size is read from the envelope, not fixed to the 16 bytes that Protect writes.
        using var aes = new AesGcm(DeriveKey(keyMaterial), tag.Length);
        // Throws if the key, purpose, nonce, tag or ciphertext do not match, so no plaintext is
        // returned for tampered input.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(purpose));
        try
        {
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// The fixed prefix keeps this key separate from other uses of the same material. The 32-byte
    /// SHA-256 output serves as an AES-256 key.
    /// </summary>
    private static byte[] DeriveKey(string keyMaterial) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("QuasaZo.RouteSecret.v1|" + keyMaterial));

    private static void Validate(string keyMaterial, string purpose)
    {
        // Only the character count is checked: any string of 16 or more non-whitespace-only
        // characters passes.
        if (string.IsNullOrWhiteSpace(keyMaterial) || keyMaterial.Length < 16)
        {
            throw new InvalidOperationException("Route secret key material must contain at least 16 characters.");
        }

        if (string.IsNullOrWhiteSpace(purpose))
        {
            throw new ArgumentException("A route secret purpose is required.", nameof(purpose));
        }
    }
}
