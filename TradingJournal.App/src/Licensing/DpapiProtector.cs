/*
 * Encrypts and decrypts strings with Windows DPAPI in the current user's scope, and turns
 * cryptographic failures into null rather than exceptions so callers test a single value.
 */
using System.Security.Cryptography;
using System.Text;

namespace TradingJournal.App.Licensing
{
    /// <summary>
    /// Encrypt license payloads using Windows DPAPI.
    /// Key is bound to the current user — the license cannot be copied to another account or PC.
    /// </summary>
    internal static class DpapiProtector
    {
        /// <summary>
        /// The same entropy bytes go to both Protect and Unprotect; DPAPI decrypts a blob only when
        /// it is given the entropy the blob was protected with, so changing these bytes makes every
        /// stored blob unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY-PLACEHOLDER");

        /// <summary>
        /// Protect the UTF-8 encoding of <paramref name="text"/>.
        /// </summary>
        /// <returns>The protected blob, or <c>null</c> when protection failed.</returns>
        public static byte[]? Protect(string text)
        {
            try
            {
                var plainBytes = Encoding.UTF8.GetBytes(text);
                return ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Unprotect content back to a string.
        /// </summary>
        /// <returns>The recovered text, or <c>null</c> when the content is empty, targets
        /// another user or machine, or was not produced by this protector.</returns>
        public static string? Unprotect(byte[]? content)
        {
            if (content == null || content.Length == 0)
                return null;
            try
            {
                // A blob from another user, or one protected with other entropy, fails here with a
                // CryptographicException and comes back as null.
                var plainBytes = ProtectedData.Unprotect(content, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
