/*
 * Checks a feed signature by decoding the base64 signature, importing the pinned key's
 * SubjectPublicKeyInfo into a fresh ECDsa instance, and verifying over the ASCII bytes of the
 * payload text; a failure at any step returns false.
 */
using System.Security.Cryptography;
using System.Text;

namespace TradingJournal.Core.Updates;

/// <summary>
/// Verifies a feed envelope's ECDSA SHA-256 signature against a pinned public key.
/// </summary>
/// <remarks>
/// <para>
/// The envelope carries the payload as base64 <em>text</em>, and the signature runs over that
/// text — over the ASCII encoding of the base64 string — not over the decoded bytes. The
/// payload is therefore never decoded, or parsed, until the signature holds.
/// </para>
/// <para>
/// The verification is <c>ECDsa.VerifyData</c> with <see cref="HashAlgorithmName.SHA256"/>
/// and a DER-encoded (RFC 3279) signature. Every way of failing (unknown key, malformed
/// signature bytes, bad encoding, bad signature) comes back as <c>false</c>; nothing throws.
/// </para>
/// </remarks>
public static class UpdateFeedSignature
{
	/// <summary>
	/// Whether <paramref name="signatureBase64"/> is a valid ECDSA SHA-256 signature, made by
	/// <paramref name="key"/>, over the ASCII bytes of <paramref name="payloadBase64"/>.
	/// </summary>
	public static bool Verify(string payloadBase64, string signatureBase64, SigningKey? key)
	{
		if (key is null || string.IsNullOrEmpty(payloadBase64) || string.IsNullOrEmpty(signatureBase64)) {
			return false;
		}
		byte[] signature;
		try {
			// Invalid base64 in the signature rejects the feed before any key is loaded.
			signature = Convert.FromBase64String(signatureBase64);
		} catch (FormatException) {
			return false;
		}
		try {
			// Created and disposed on every call, so no key state carries over from one
			// verification to the next.
			using var ecdsa = ECDsa.Create();
			// A key blob that is not an EC public key throws here and falls to the catch below.
			ecdsa.ImportSubjectPublicKeyInfo(key.PublicKeySpki, out _);
			return ecdsa.VerifyData(
				Encoding.ASCII.GetBytes(payloadBase64),
				signature,
				HashAlgorithmName.SHA256,
				DSASignatureFormat.Rfc3279DerSequence);
		} catch (Exception ex) when (ex is CryptographicException or ArgumentException or NotSupportedException) {
			// Malformed SPKI, bad signature or a corrupt key blob — every failure mode fails closed.
			return false;
		}
	}
}
