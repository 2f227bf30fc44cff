/*
 * Models a three-part release version that parses only strict MAJOR.MINOR.PATCH text, converts the
 * installed assembly's Version, and orders versions part by part, so the update check can compare
 * a feed release with the install.
 */
using System.Globalization;

namespace TradingJournal.Core.Updates;

public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
	/// <summary>Parses a strict <c>MAJOR.MINOR.PATCH</c> identifier.</summary>
	/// <remarks>
	/// Exactly three segments of digits are accepted, each at most nine digits long and without
	/// a leading zero; an empty segment or any other character rejects the text.
	/// </remarks>
	public static bool TryParse(string? text, out AppVersion version)
	{
		version = default;
		if (string.IsNullOrEmpty(text)) {
			return false;
		}
		// Each dot stores the segment just finished in this buffer; the last segment is written
		// only after the loop, once the count is known to be exactly three.
		Span<int> parts = stackalloc int[PartCount];
		var        part = 0;
		var        digits = 0;
		var        value = 0;
		var        leadingZero = false;
		foreach (var ch in text) {
			if (ch == '.') {
				if (digits == 0 || part == PartCount - 1) {
					return false;
				}
				parts[part++] = value;
				digits = 0;
				value = 0;
				leadingZero = false;
				continue;
			}
			if (ch is < '0' or > '9') {
				return false;
			}
			// A zero that opens a segment may stand alone, as in "1.0.3", but any digit after it
			// fails, so "1.02.3" is refused.
			if (leadingZero) {
				return false;
			}
			if (digits == 0 && ch == '0') {
				leadingZero = true;
			}
			// Nine digits reach at most 999,999,999, which still fits an int, so the running value
			// below cannot overflow.
			if (++digits > MaxDigits) {
				return false;
			}
			value = value * 10 + ch - '0';
		}
		if (digits == 0 || part != PartCount - 1) {
			return false;
		}
		parts[part] = value;
		version = new AppVersion(parts[0], parts[1], parts[2]);
		return true;
	}

	/// <summary>The version an install reports; an undefined part counts as zero, and no part goes negative.</summary>
	public static AppVersion From(Version version)
		=> new AppVersion(Math.Max(version.Major, 0), Math.Max(version.Minor, 0), Math.Max(version.Build, 0));

	public int CompareTo(AppVersion other)
	{
		if (Major != other.Major) {
			return Major.CompareTo(other.Major);
		}
		if (Minor != other.Minor) {
			return Minor.CompareTo(other.Minor);
		}
		return Patch.CompareTo(other.Patch);
	}

	public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
	public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
	public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
	public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

	public override string ToString()
		=> string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

	const int MaxDigits = 9;
	const int PartCount = 3;
}
