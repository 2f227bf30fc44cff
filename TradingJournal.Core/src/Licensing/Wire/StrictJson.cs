/*
 * Parses UTF-8 JSON into an immutable value tree under strict rules and exposes typed, exact-name
 * reads on objects. TryParse first gates the raw bytes on size, byte order mark and UTF-8
 * validity. It then walks Utf8JsonReader tokens recursively through ReadValue, which returns null
 * for any rejection, so a single failure unwinds the whole parse. Every node records its byte
 * start and length in the input. Objects refuse duplicate keys while parsing, which the
 * StrictJsonObject constructor relies on, and the typed getters return false on a missing member
 * or a value of the wrong kind.
 */
using System.Text.Json;

namespace TradingJournal.Core.Licensing.Wire;

/// <summary>
/// A node of the parsed value tree. Offsets are byte positions in the input, which
/// lets a caller hash or verify a member's exact raw text without a second pass.
/// </summary>
public abstract class StrictJsonValue
{
    /// <summary>
    /// Start is the byte index of the value's first character, and Length runs through its last,
    /// with quotes and brackets included.
    /// </summary>
    private protected StrictJsonValue(int start, int length)
    {
        this.Start = start;
        this.Length = length;
    }

    public int Start { get; }

    public int Length { get; }
}

/// <summary>The JSON literals <c>true</c>, <c>false</c> and <c>null</c>.</summary>
public sealed class StrictJsonLiteral : StrictJsonValue
{
    internal StrictJsonLiteral(int start, int length, StrictJsonLiteralKind kind)
        : base(start, length) => this.Kind = kind;

    public StrictJsonLiteralKind Kind { get; }
}

public sealed class StrictJsonString : StrictJsonValue
{
    internal StrictJsonString(int start, int length, string value)
        : base(start, length) => this.Value = value;

    /// <summary>The text after JSON escape decoding.</summary>
    public string Value { get; }
}

/// <summary>
/// A number, kept as its exact source text, so that a number is an inspectable,
/// rejectable value rather than one that is silently coerced.
/// </summary>
public sealed class StrictJsonNumber : StrictJsonValue
{
    internal StrictJsonNumber(int start, int length, string lexeme)
        : base(start, length) => this.Lexeme = lexeme;

    /// <summary>
    /// Never converted. Callers read Lexeme and decide, as TryGetUint does, which textual forms
    /// they accept.
    /// </summary>
    public string Lexeme { get; }
}

public sealed class StrictJsonArray : StrictJsonValue
{
    internal StrictJsonArray(int start, int length, IReadOnlyList<StrictJsonValue> items)
        : base(start, length) => this.Items = items;

    public IReadOnlyList<StrictJsonValue> Items { get; }
}

/// <summary>
/// An object with exact members.
/// Keys are compared ordinally and case-sensitively. A key that differs only in case
/// from a pinned name is simply not that name. Keys keep their document order here.
/// </summary>
public sealed class StrictJsonObject : StrictJsonValue
{
    /// <summary>
    /// The list keeps document order for Names and Count, while the dictionary serves lookups by
    /// exact name.
    /// </summary>
    private readonly IReadOnlyList<KeyValuePair<string, StrictJsonValue>> _members;
    private readonly Dictionary<string, StrictJsonValue> _byName;

    internal StrictJsonObject(
        int start,
        int length,
        IReadOnlyList<KeyValuePair<string, StrictJsonValue>> members)
        : base(start, length)
    {
        _members = members;

        _byName = new Dictionary<string, StrictJsonValue>(members.Count, StringComparer.Ordinal);
        foreach (var member in members)
        {
            // Add throws on a repeated key, so this constructor depends on the parser having
            // already rejected duplicates.
            _byName.Add(member.Key, member.Value);
        }
    }

    /// <summary>Number of members. Distinct, by the parser's invariant.</summary>
    public int Count => _members.Count;

    /// <summary>Member names, in document order.</summary>
    public IEnumerable<string> Names => _members.Select(member => member.Key);

    /// <summary>Value for an exact member name, or null.</summary>
    public StrictJsonValue? this[string name]
        => _byName.GetValueOrDefault(name);

    /// <summary>
    /// True only when the object has exactly these member names, no more and no fewer.
    /// </summary>
    public bool HasExactKeys(params string[] names)
    {
        // Members are distinct, so with distinct arguments, equal counts plus every argument found
        // means the two name sets are identical. Five names against six members fails here.
        if (names.Length != _members.Count)
        {
            return false;
        }

        foreach (var name in names)
        {
            if (!_byName.ContainsKey(name))
            {
                return false;
            }
        }

        return true;
    }

    public bool TryGetString(string name, out string value)
    {
        // Only a string node counts. A number or literal under the same name is not read as text.
        if (this[name] is StrictJsonString text)
        {
            value = text.Value;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>A string that matches the wire id form.</summary>
    public bool TryGetId(string name, out string value)
        => this.TryGetString(name, out value) && WirePrimitives.IsId(value);

    /// <summary>A string that matches the wire secret form.</summary>
    public bool TryGetSecret(string name, out string value)
        => this.TryGetString(name, out value) && WirePrimitives.IsSecret(value);

    /// <summary>A string that matches the wire hash form.</summary>
    public bool TryGetHash(string name, out string value)
        => this.TryGetString(name, out value) && WirePrimitives.IsHash(value);

    /// <summary>A string in the canonical second-granularity UTC form.</summary>
    public bool TryGetTime(string name, out DateTimeOffset value)
    {
        // value is assigned first because the out parameter must be set even when TryGetString
        // fails and the && short-circuits.
        value = default;
        return this.TryGetString(name, out var text) && WirePrimitives.TryParseTime(text, out value);
    }

    /// <summary>A non-negative integer whose lexemes are the plain decimal form.</summary>
    public bool TryGetUint(string name, out long value)
    {
        value = 0;
        // Only a number node's source lexeme is parsed, so a string such as "1" is not read as a
        // uint here.
        return this[name] is StrictJsonNumber number
            && WirePrimitives.TryParseUint(number.Lexeme, out value);
    }

    public bool TryGetBool(string name, out bool value)
    {
        value = false;
        // The null literal and any non-literal value both fail, leaving value false.
        if (this[name] is not StrictJsonLiteral { Kind: StrictJsonLiteralKind.True or StrictJsonLiteralKind.False } literal)
        {
            return false;
        }

        value = literal.Kind == StrictJsonLiteralKind.True;
        return true;
    }

    public bool TryGetObject(string name, out StrictJsonObject value)
    {
        if (this[name] is StrictJsonObject obj)
        {
            value = obj;
            return true;
        }

        // On failure the out value is null despite its non-nullable type, so it is usable only
        // after a true return.
        value = null!;
        return false;
    }

    public bool TryGetArray(string name, out StrictJsonArray value)
    {
        if (this[name] is StrictJsonArray arr)
        {
            value = arr;
            return true;
        }

        value = null!;
        return false;
    }

    /// <summary>True when the member is present and is the literal <c>null</c>.</summary>
    public bool IsNull(string name)
        => this[name] is StrictJsonLiteral { Kind: StrictJsonLiteralKind.Null };
}

/// <summary>
/// A strict JSON parser: bounded, single-definition, with no ambiguity that could let
/// one reader see one meaning and another reader a different one.
/// </summary>
public static class StrictJson
{
    /// <summary>Maximum nesting depth of the value tree.</summary>
    public const int MaxDepth = 8;

    /// <summary>
    /// Parse <paramref name="utf8"/> into a single value.
    /// Rejects, by returning false: an input longer than <paramref name="maxBytes"/>; a
    /// leading byte order mark; bytes that are not valid UTF-8 and therefore could not
    /// round-trip as a .NET string; a lone surrogate inside a string; an object with a
    /// repeated key; trailing characters; and any value nested deeper than
    /// <see cref="MaxDepth"/>. Comments and trailing commas are not accepted.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> utf8, int maxBytes, out StrictJsonValue root)
    {
        root = null!;

        // This bound is applied here as well, so callers other than the reply router are also
        // size-limited.
        if (utf8.Length > maxBytes)
        {
            return false;
        }

        if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
        {
            // A byte order mark would be skipped silently by one reader and mis-read by
            // another. The signature covers raw bytes, so the bytes must be unambiguous.
            return false;
        }

        if (!System.Text.Unicode.Utf8.IsValid(utf8))
        {
            // Invalid UTF-8 cannot round-trip through a .NET string; reject rather than substitute.
            return false;
        }

        // The reader's depth limit of 64 sits above MaxDepth, so the rejection comes from
        // ReadValue's own depth check.
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64,
        });

        try
        {
            // An input with no token at all is refused, either here or through the JsonException
            // catch.
            if (!reader.Read())
            {
                return false;
            }

            // The root counts as depth 1, so eight nested containers pass and a ninth is refused.
            var value = ReadValue(ref reader, depth: 1);
            if (value is null)
            {
                return false;
            }

            // Exactly one top-level value: nothing may follow it.
            if (reader.Read())
            {
                return false;
            }

            root = value;
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON reported by the reader ends as false rather than as an exception.
            return false;
        }
        catch (InvalidOperationException)
        {
            // An InvalidOperationException from the reader's accessors is likewise turned into a
            // rejection.
            return false;
        }
    }

    /// <summary>Parse and require the top-level value to be an object.</summary>
    public static bool TryParseObject(ReadOnlySpan<byte> utf8, int maxBytes, out StrictJsonObject root)
    {
        // A valid array or scalar at the top level still returns false here.
        if (TryParse(utf8, maxBytes, out var value) && value is StrictJsonObject obj)
        {
            root = obj;
            return true;
        }

        root = null!;
        return false;
    }

    /// <summary>
    /// Expects the reader to be on the value's first token and leaves it on the value's last token.
    /// A null result means reject, and every caller passes it straight up.
    /// </summary>
    private static StrictJsonValue? ReadValue(ref Utf8JsonReader reader, int depth)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
            {
                // Only containers are depth-checked. A scalar inside an eighth-level container
                // sits at depth 9 and is still read.
                if (depth > MaxDepth)
                {
                    return null;
                }

                var start = checked((int)reader.TokenStartIndex);
                var members = new List<KeyValuePair<string, StrictJsonValue>>();
                var seen = new HashSet<string>(StringComparer.Ordinal);

                while (true)
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    if (reader.TokenType == JsonTokenType.EndObject)
                    {
                        break;
                    }

                    if (reader.TokenType != JsonTokenType.PropertyName)
                    {
                        return null;
                    }

                    var memberName = reader.GetString();
                    // A name with a lone surrogate, or a repeated name, rejects the whole object.
                    if (memberName is null || !IsWellFormed(memberName) || !seen.Add(memberName))
                    {
                        return null;
                    }

                    // Moves onto the member value's first token, which is where ReadValue expects
                    // the reader to be.
                    if (!reader.Read())
                    {
                        return null;
                    }

                    var member = ReadValue(ref reader, depth + 1);
                    if (member is null)
                    {
                        return null;
                    }

                    members.Add(new KeyValuePair<string, StrictJsonValue>(memberName, member));
                }

                // The end token's index plus one includes the closing brace. For {"a":1} at offset
                // 0, the brace is at 6, giving a length of 7.
                var end = checked((int)reader.TokenStartIndex) + 1;
                return new StrictJsonObject(start, end - start, members);
            }

            case JsonTokenType.StartArray:
            {
                if (depth > MaxDepth)
                {
                    return null;
                }

                var start = checked((int)reader.TokenStartIndex);
                var items = new List<StrictJsonValue>();

                while (true)
                {
                    if (!reader.Read())
                    {
                        return null;
                    }

                    if (reader.TokenType == JsonTokenType.EndArray)
                    {
                        break;
                    }

                    // Unlike an object member, an array item's first token is already current
                    // after the Read above.
                    var item = ReadValue(ref reader, depth + 1);
                    if (item is null)
                    {
                        return null;
                    }

                    items.Add(item);
                }

                // Same span rule as for objects, ending just after the closing bracket.
                var end = checked((int)reader.TokenStartIndex) + 1;
                return new StrictJsonArray(start, end - start, items);
            }

            case JsonTokenType.String:
            {
                // TokenStartIndex is at the opening quote and BytesConsumed is past the closing
                // one. So "ab" starting at 5 gets a length of 4, with both quotes included.
                var start = checked((int)reader.TokenStartIndex);
                var text = reader.GetString();

                if (text is null || !IsWellFormed(text))
                {
                    return null;
                }

                var end = checked((int)reader.BytesConsumed);
                return new StrictJsonString(start, end - start, text);
            }

            case JsonTokenType.Number:
            {
                var start = checked((int)reader.TokenStartIndex);
                // ValueSpan holds the raw number bytes, which JSON limits to digits, sign, point
                // and exponent, so ASCII decoding is exact.
                var lexeme = System.Text.Encoding.ASCII.GetString(reader.ValueSpan);
                var end = checked((int)reader.BytesConsumed);
                return new StrictJsonNumber(start, end - start, lexeme);
            }

            case JsonTokenType.True:
                return Literal(ref reader, StrictJsonLiteralKind.True);

            case JsonTokenType.False:
                return Literal(ref reader, StrictJsonLiteralKind.False);

            case JsonTokenType.Null:
                return Literal(ref reader, StrictJsonLiteralKind.Null);

            default:
                return null;
        }
    }

    private static StrictJsonLiteral Literal(ref Utf8JsonReader reader, StrictJsonLiteralKind kind)
    {
        // Literals use the same TokenStartIndex to BytesConsumed span as strings.
        var start = checked((int)reader.TokenStartIndex);
        var end = checked((int)reader.BytesConsumed);
        return new StrictJsonLiteral(start, end - start, kind);
    }

    /// <summary>Re-encodable as UTF-8: no lone surrogate.</summary>
    private static bool IsWellFormed(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var unit = text[i];

            // A high surrogate must be followed by a low one. The pair is consumed together by
            // skipping the next unit.
            if (char.IsHighSurrogate(unit))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                {
                    return false;
                }

                i++;
                continue;
            }

            // A low surrogate reached here had no high surrogate before it, so it is lone.
            if (char.IsLowSurrogate(unit))
            {
                return false;
            }
        }

        return true;
    }
}
