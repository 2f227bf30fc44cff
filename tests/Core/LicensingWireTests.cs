/*
 * The licensing wire's refusals: strict JSON turns away duplicate members and malformed literals,
 * and an envelope that is unsigned, signed by no trusted key or carrying a signature that does not
 * match is refused. No key is made here; the only trusted key is the build's sunset key, whose
 * private half is not at hand, and this build carries no licensing manifest.
 */
using System.Text;
using TradingJournal.Core.Licensing.Sunset;
using TradingJournal.Core.Licensing.Wire;

namespace TradingJournal.Tests.Core;

public class LicensingWireTests
{
    private static bool Parses(string json, out StrictJsonObject root) =>
        StrictJson.TryParseObject(Encoding.UTF8.GetBytes(json), 1024, out root);

    [Fact]
    public void Strict_json_refuses_duplicate_members_and_malformed_literals()
    {
        Assert.True(Parses("""{"a":true,"v":1}""", out var root));
        Assert.True(root.TryGetBool("a", out var flag) && flag);

        Assert.False(Parses("""{"a":1,"a":2}""", out _));
        // The same name spelled with an escape is still a duplicate.
        Assert.False(Parses("""{"a":1,"\u0061":2}""", out _));
        Assert.False(Parses("""{"a":True}""", out _));
        Assert.False(Parses("""{"a":nul}""", out _));
        Assert.False(Parses("""{"a":1} {}""", out _));

        // A number has one spelling: 1.0 is not the integer 1.
        Assert.True(Parses("""{"v":1.0}""", out var number));
        Assert.False(number.TryGetUint("v", out _));
    }

    private static byte[] Envelope(string type, string keyId, byte[] payload, byte[]? signature)
    {
        var members = new List<string>
        {
            "\"v\":1", $"\"type\":\"{type}\"", $"\"key_id\":\"{keyId}\"",
            $"\"payload_b64url\":\"{WirePrimitives.EncodeBase64Url(payload)}\"",
        };
        if (signature is not null)
        {
            members.Add($"\"sig_b64url\":\"{WirePrimitives.EncodeBase64Url(signature)}\"");
        }

        return Encoding.UTF8.GetBytes("{" + string.Join(",", members) + "}");
    }

    /// <summary>r and s as two 32-byte big-endian halves.</summary>
    private static byte[] Signature(byte lastOfR, string sHex)
    {
        var signature = new byte[64];
        signature[31] = lastOfR;
        Convert.FromHexString(sHex).CopyTo(signature, 32);
        return signature;
    }

    [Fact]
    public void An_unsigned_or_untrusted_or_tampered_envelope_is_refused()
    {
        var payload = SunsetDeclaration.PayloadFor(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var lowS = Signature(1, "0000000000000000000000000000000000000000000000000000000000000001");
        var highS = Signature(1, "FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632550");
        var key = SunsetTrust.ProductionKeyId;

        // No signature member at all.
        var unsigned = SunsetDeclaration.Check(Envelope(SunsetTrust.DeclarationType, key, payload, null), SunsetTrust.Production);
        Assert.Equal((SunsetRejection.Envelope, EnvelopeRejection.Shape), (unsigned.Rejection, unsigned.EnvelopeRejection));

        // Signed under a key the sunset trust does not hold.
        var stranger = SunsetDeclaration.Check(Envelope(SunsetTrust.DeclarationType, "someone-else", payload, lowS), SunsetTrust.Production);
        Assert.Equal(EnvelopeRejection.UnknownKey, stranger.EnvelopeRejection);

        // The trusted key's id over a signature that does not match, and its high-s twin.
        var forged = SunsetDeclaration.Check(Envelope(SunsetTrust.DeclarationType, key, payload, lowS), SunsetTrust.Production);
        Assert.False(forged.IsValid);
        Assert.Equal(EnvelopeRejection.Signature, forged.EnvelopeRejection);
        Assert.Equal(EnvelopeRejection.HighS,
            SunsetDeclaration.Check(Envelope(SunsetTrust.DeclarationType, key, payload, highS), SunsetTrust.Production).EnvelopeRejection);
        Assert.Equal(SunsetRejection.NotEnvelope, SunsetDeclaration.Check("not json"u8, SunsetTrust.Production).Rejection);

        // A licensing response or receipt finds no key in an empty trust.
        var response = Envelope(SignedEnvelope.ResponseType, "response-key", payload, lowS);
        Assert.True(StrictJson.TryParseObject(response, 4096, out var responseEnvelope));
        Assert.Equal(EnvelopeRejection.UnknownKey,
            SignedEnvelope.Verify(responseEnvelope, EnvelopeRole.LicensingResponse, LicensingTrust.Empty, 4096).Rejection);
        Assert.Equal(ReceiptRejection.Envelope,
            ActivationReceipt.Verify(Envelope(SignedEnvelope.ReceiptType, "receipt-key", payload, lowS), LicensingTrust.Empty).Rejection);
    }

    [Fact]
    public void This_build_carries_no_licensing_trust()
    {
        // The pinned production manifest is absent, so the production trust fails closed.
        Assert.Throws<InvalidOperationException>(() => LicensingTrust.Production);
    }
}
