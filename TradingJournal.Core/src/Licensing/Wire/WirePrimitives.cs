/*
 * Checks and produces the exact text forms the licensing profiles exchange: version 4 identifiers,
 * 32-byte base64url secrets, lower-case SHA-256 hex, millisecond UTC times, bounded integers and
 * text, and upper-case licence keys. Each check accepts one spelling per value. The decoders
 * re-encode or re-format what they parsed and compare the result ordinally with the input, so
 * variant spellings that would decode to the same value are refused. The generators NewId,
 * NewSecret, EncodeSecret, FormatTime and Sha256Hex emit exactly the forms the matching checks
 * accept.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>The lexical forms shared by the licensing wire profiles.</summary>
public static class WirePrimitives
{
    /// <summary>The largest integer a JSON number carries exactly (2^53 - 1).</summary>
    public const long MaxUint = 9007199254740991L;
    public const int SecretBytes = 32;
    /// <summary>
    /// 43 is the unpadded base64url length of 32 bytes: 30 bytes give 40 characters and the last 2
    /// bytes give 3 more.
    /// </summary>
    public const int SecretLength = 43;
    /// <summary>
    /// 32 hex digits plus four hyphens.
    /// </summary>
    public const int IdLength = 36;
    public const int HashLength = 64;
    /// <summary>
    /// Five groups of eight characters plus four hyphens.
    /// </summary>
    public const int LicenseKeyLength = 44;
    /// <summary>
    /// This renders as 24 characters, the length TryParseTime demands.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>A lower-case, hyphenated version 4 UUID.</summary>
    public static bool IsId(string value)
    {
        if (value == null || value.Length != IdLength)
        {
            return false;
        }

        for (var i = 0; i < IdLength; i++)
        {
            var ch = value[i];
            // These are the hyphen positions of the 8-4-4-4-12 grouping.
            var isSeparator = i is 8 or 13 or 18 or 23;
            if (isSeparator)
            {
                if (ch != '-')
                {
                    return false;
                }
            }
            else if (!IsLowerHex(ch))
            {
                return false;
            }
        }

        // Index 14 holds the version digit and index 19 the variant digit. They must be 4 and one
        // of 8, 9, a or b, which are exactly the bits IdFrom sets.
        return value[14] == '4' && value[19] is '8' or '9' or 'a' or 'b';
    }

    public static string NewId()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return IdFrom(bytes);
    }

    public static string IdFrom(ReadOnlySpan<byte> sixteenBytes)
    {
        if (sixteenBytes.Length != 16)
        {
            throw new ArgumentException("An identifier is made of sixteen bytes.", nameof(sixteenBytes));
        }

        // The bytes are copied so the version and variant bits can be set without touching the
        // caller's span.
        Span<byte> bytes = stackalloc byte[16];
        sixteenBytes.CopyTo(bytes);
        // Keeping the low nibble of byte 6 and setting 0x40 makes the version digit 4. Keeping the
        // low six bits of byte 8 and setting 0x80 makes the variant digit 8 to b; for example,
        // 0xFF becomes 0xBF.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);

        var hex = Convert.ToHexString(bytes).ToLowerInvariant();
        return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20)}";
    }

    public static bool IsSecret(string value)
    {
        return TryDecodeSecret(value, out _);
    }

    public static bool TryDecodeSecret(string value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (value == null || value.Length != SecretLength)
        {
            return false;
        }
        // The decoder's own byte cap and the length check together hold the result to exactly 32
        // bytes.
        if (!TryDecodeBase64Url(value, SecretBytes, out var decoded) || decoded.Length != SecretBytes)
        {
            return false;
        }

        bytes = decoded;
        return true;
    }

    public static string EncodeSecret(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != SecretBytes)
        {
            throw new ArgumentException("A secret is exactly 32 bytes.", nameof(bytes));
        }
        return EncodeBase64Url(bytes);
    }

    public static string NewSecret()
    {
        Span<byte> bytes = stackalloc byte[SecretBytes];
        RandomNumberGenerator.Fill(bytes);
        return EncodeBase64Url(bytes);
    }

    public static string EncodeBase64Url(ReadOnlySpan<byte> bytes)
    {
        // This is standard base64 with the padding stripped and the two differing alphabet
        // characters swapped. For example, 32 bytes give 44 characters ending in one '=', which
        // trims to 43.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Decodes unpadded base64url, accepting only its canonical encoding.</summary>
    public static bool TryDecodeBase64Url(string value, int maxBytes, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // A length of 1 modulo 4 cannot come from any number of bytes, so it is refused before any
        // work is done.
        if (value == null || value.Length == 0 || value.Length % 4 == 1)
        {
            return false;
        }
        // The decoded size is bounded from the length alone, before any allocation.
        if (Base64UrlDecodedLength(value.Length) > maxBytes)
        {
            return false;
        }

        foreach (var ch in value)
        {
            var allowed = ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
            if (!allowed)
            {
                return false;
            }
        }

        // Padding restores a multiple of four for the standard decoder; 43 characters get one '='.
        var padded = new StringBuilder(value.Length + 3)
            .Append(value)
            .Replace('-', '+')
            .Replace('_', '/')
            .Append('=', (4 - value.Length % 4) % 4)
            .ToString();

        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return false;
        }

        // Re-encoding catches inputs whose last character carries unused bits that are not zero.
        // With 43 characters, the last one holds two such bits.
        if (!string.Equals(EncodeBase64Url(decoded), value, StringComparison.Ordinal))
        {
            return false;
        }

        bytes = decoded;
        return true;
    }

    public static int Base64UrlDecodedLength(int encodedLength)
    {
        // Each full group of four characters gives three bytes, and a trailing 2 or 3 characters
        // give 1 or 2. For example, 43 gives 10*3 + 2 = 32.
        var whole = encodedLength / 4 * 3;
        var rest = (encodedLength % 4) switch
        {
            2 => 1,
            3 => 2,
            _ => 0,
        };
        return whole + rest;
    }

    /// <summary>A lower-case hexadecimal SHA-256 digest.</summary>
    public static bool IsHash(string value)
    {
        if (value == null || value.Length != HashLength)
        {
            return false;
        }
        foreach (var ch in value)
        {
            if (!IsLowerHex(ch))
            {
                return false;
            }
        }
        return true;
    }

    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
    }

    /// <summary>A UTC time with milliseconds, in its one canonical spelling.</summary>
    public static bool TryParseTime(string value, out DateTimeOffset time)
    {
        time = default;
        // 24 is the length of TimeFormat. Other lengths are refused before parsing.
        if (value == null || value.Length != 24)
        {
            return false;
        }
        if (!DateTime.TryParseExact(
                value,
                TimeFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return false;
        }

        // Re-formatting the parsed value and comparing it with the input leaves only the canonical
        // spelling accepted.
        var candidate = new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc));
        if (!string.Equals(FormatTime(candidate), value, StringComparison.Ordinal))
        {
            return false;
        }

        time = candidate;
        return true;
    }

    public static string FormatTime(DateTimeOffset time)
    {
        return TruncateToMilliseconds(time).UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
    }

    public static DateTimeOffset TruncateToMilliseconds(DateTimeOffset time)
    {
        var utc = time.ToUniversalTime();
        // Ticks since year 1 are never negative, so removing the remainder always rounds down. For
        // example, 12,345 ticks past a second keep 10,000, one whole millisecond.
        return new DateTimeOffset(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
    }

    /// <summary>A non-negative decimal integer without leading zeros, no larger than <see cref="MaxUint"/>.</summary>
    public static bool TryParseUint(ReadOnlySpan<char> lexeme, out long value)
    {
        value = 0;
        // MaxUint has 16 digits, so a longer lexeme cannot fit. Sixteen digits also stay below
        // long.MaxValue, so the loop cannot overflow.
        if (lexeme.Length > 16 || lexeme.Length == 0)
        {
            return false;
        }
        // "0" is the only lexeme allowed to start with zero; "07" is refused.
        if (lexeme[0] == '0')
        {
            return lexeme.Length == 1;
        }

        long result = 0;
        foreach (var ch in lexeme)
        {
            if (ch < '0' || ch > '9')
            {
                return false;
            }
            result = result * 10 + (ch - '0');
        }
        if (result > MaxUint)
        {
            return false;
        }

        value = result;
        return true;
    }

    /// <summary>Non-empty, well-formed UTF-16 text within both a scalar and a UTF-8 byte budget.</summary>
    public static bool IsBoundedText(string value, int maxScalars, int maxUtf8Bytes)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        var scalars = 0;
        var utf8Bytes = 0;
        // A surrogate pair counts as one scalar of four UTF-8 bytes. Other chars count 1, 2 or 3
        // bytes; for example, 'é' counts 2 and '€' counts 3.
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (char.IsHighSurrogate(ch))
            {
                // A high surrogate without a following low surrogate is malformed UTF-16 and fails
                // the whole string.
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1]))
                {
                    return false;
                }
                i++;
                utf8Bytes += 4;
            }
            else
            {
                // A low surrogate reached here has no high surrogate before it.
                if (char.IsLowSurrogate(ch))
                {
                    return false;
                }
                utf8Bytes += ch < 0x80 ? 1 : ch < 0x800 ? 2 : 3;
            }

            scalars++;
            // Both budgets are checked after each scalar, so the loop stops as soon as either is
            // exceeded.
            if (scalars > maxScalars || utf8Bytes > maxUtf8Bytes)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Five groups of eight upper-case hexadecimal digits, separated by hyphens.</summary>
    public static bool IsLicenseKey(string value)
    {
        if (value == null || value.Length != LicenseKeyLength)
        {
            return false;
        }

        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // Indices 8, 17, 26 and 35 must be hyphens; every other position is an upper-case hex
            // digit.
            if (i % 9 == 8)
            {
                if (ch != '-')
                {
                    return false;
                }
            }
            else if (!(ch is >= '0' and <= '9' or >= 'A' and <= 'F'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Upper-case digits are refused, which keeps identifiers and hashes in one spelling.
    /// </summary>
    private static bool IsLowerHex(char ch)
    {
        return ch is >= '0' and <= '9' or >= 'a' and <= 'f';
    }
}
