/*
 * Tests that RouteSecretProtector.Protect builds a "v1."-prefixed, dot-separated envelope that
 * hides the plaintext and differs on each call. Unprotect opens the envelope only with the same
 * key and purpose. It throws a CryptographicException for a wrong purpose, a wrong key, a changed
 * ciphertext byte or a different version prefix. Protect refuses a 15-character key and a blank
 * purpose.
 */
using System.Security.Cryptography;
using QuasaZo.Shared.Agent;

namespace QuasaZo.Tests.Shared;

public sealed class RouteSecretProtectorTests
{
    private const string Key = "store-0001-route-key-material";

    [Fact]
    public void ProtectedSecretRoundTripsUnderItsPurpose()
    {
        var envelope = RouteSecretProtector.Protect("continuity-token", Key, "route-continuity");

        Assert.StartsWith("v1.", envelope);
        Assert.DoesNotContain("continuity-token", envelope);
        // Two envelopes for identical input differ, so each call adds its own random material.
        Assert.NotEqual(envelope, RouteSecretProtector.Protect("continuity-token", Key, "route-continuity"));
        Assert.Equal("continuity-token", RouteSecretProtector.Unprotect(envelope, Key, "route-continuity"));
    }

    [Fact]
    public void WrongPurposeTamperingAndWeakKeysAreRejected()
    {
        var envelope = RouteSecretProtector.Protect("continuity-token", Key, "route-continuity");
        // The envelope splits into a version field and three Base64 fields. The test treats the
        // fourth field as the ciphertext.
        var parts = envelope.Split('.');
        var ciphertext = Convert.FromBase64String(parts[3]);
        // Flipping one bit and re-encoding keeps the envelope well formed, so only the integrity
        // check can reject it.
        ciphertext[0] ^= 1;
        var tampered = string.Join('.', parts[0], parts[1], parts[2], Convert.ToBase64String(ciphertext));

        Assert.ThrowsAny<CryptographicException>(() => RouteSecretProtector.Unprotect(envelope, Key, "other-purpose"));
        Assert.ThrowsAny<CryptographicException>(() => RouteSecretProtector.Unprotect(envelope, Key + "x", "route-continuity"));
        Assert.ThrowsAny<CryptographicException>(() => RouteSecretProtector.Unprotect(tampered, Key, "route-continuity"));
        // Only the version prefix changes, from "v1" to "v2".
        Assert.ThrowsAny<CryptographicException>(() => RouteSecretProtector.Unprotect("v2" + envelope[2..], Key, "route-continuity"));
        // The 29-character Key is accepted and a 15-character key is not. This failure is an
        // InvalidOperationException, not a cryptographic one.
        Assert.Throws<InvalidOperationException>(() => RouteSecretProtector.Protect("secret", "fifteen-chars!!", "route-continuity"));
        Assert.Throws<ArgumentException>(() => RouteSecretProtector.Protect("secret", Key, " "));
    }
}
