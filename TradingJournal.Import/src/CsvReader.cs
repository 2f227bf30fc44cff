/*
 * Reads delimited text files into a header array and a list of split data rows, either in full or
 * as a bounded preview, and guesses the separator from the first line. Open, ReadRows and
 * DetectDelimiter all honour SkipRows the same way, so a delimiter guess and a later read look at
 * the same first line. SplitLine splits each line on its own, so a quoted field cannot span a line
 * break, and UnquoteField then trims and unwraps each cell. The result record carries no row
 * numbers, so callers derive them from list positions.
 */
using System.Text;
namespace TradingJournal.Import;

/// <summary>Options for reading a CSV source file.</summary>
public sealed record CsvReaderOptions
{
    /// <summary>Field separator. Comma by default; semicolon is common in locales with comma decimal separators.</summary>
    public char   Delimiter  { get; init; } = ',';
    /// <summary>
    /// When true (the default), the first record is treated as a header row —
    /// its cells still populate <see cref="CsvReadResult.Headers"/> but are
    /// excluded from <see cref="CsvReadResult.Rows"/> so a caller's row index
    /// counts data records only.
    /// </summary>
    public bool   HasHeader  { get; init; } = true;
    /// <summary>Lines to skip at the start of the file before the header row.</summary>
    public int    SkipRows   { get; init; }
    /// <summary>Text encoding name (e.g. "utf-8", "utf-16", "windows-1252"). Defaults to UTF-8.</summary>
    public string Encoding   { get; init; } = "utf-8";
}

/// <summary>The result of reading a CSV file or preview.</summary>
/// <param name="Headers">Header cells; empty when <see cref="CsvReaderOptions.HasHeader"/> is false.</param>
/// <param name="Rows">Data records (header excluded).</param>
public sealed record CsvReadResult(string[] Headers, IReadOnlyList<string[]> Rows);
/// <summary>Line-based CSV reading: quoted fields, embedded delimiters, optional header row.</summary>
public static class CsvReader
{
    /// <summary>Reads up to <paramref name="maxRows"/> data records — a cheap preview of an upload.</summary>
    public static CsvReadResult ReadPreview(string filePath, CsvReaderOptions options, int maxRows = 10)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        // The reader is disposed when the method returns, after ReadRows has built the whole
        // result in memory.
        using var reader = Open(filePath, options);
        return ReadRows(reader, options, maxRows);
    }

    /// <summary>Reads the entire file.</summary>
    public static CsvReadResult ReadAll(string filePath, CsvReaderOptions options)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        using var reader = Open(filePath, options);
        return ReadRows(reader, options, int.MaxValue);
    }

    /// <summary>
    /// The share flags let the file be read while another process still has it open for writing or
    /// deletion. A byte order mark in the file overrides the configured encoding.
    /// </summary>
    private static StreamReader Open(string filePath, CsvReaderOptions options) =>
        new(new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete),
            ResolveEncoding(options.Encoding),
            detectEncodingFromByteOrderMarks: true);

    private static CsvReadResult ReadRows(StreamReader reader, CsvReaderOptions options, int maxRows)
    {
        var rows    = new List<string[]>();

        string? line;
        var skipped = 0;
        // Skipped lines are counted even when blank, and skipping ends early if the file has fewer
        // lines than SkipRows.
        while (skipped < options.SkipRows && (line = reader.ReadLine()) is not null)
            skipped++;

        // HasHeader: this record is header metadata only — Rows holds data
        // records, so a caller mapping Rows[i] by the UI preview's index i
        // lines up.
        string[]? headerRow = null;
        if (options.HasHeader)
        {
            line = reader.ReadLine();
            // An empty file, or one holding only skipped lines, gives no headers and no rows
            // instead of an error.
            if (line is null) return new CsvReadResult([], []);
            headerRow = SplitLine(line, options.Delimiter);
        }

        while (rows.Count < maxRows && (line = reader.ReadLine()) is not null)
        {
            // Blank or whitespace-only lines are dropped without counting towards maxRows, so a
            // position in Rows need not match the physical line in the file.
            if (string.IsNullOrWhiteSpace(line)) continue;
            rows.Add(SplitLine(line, options.Delimiter));
        }

        // Without a header row, Headers is an empty array and every non-blank line is data.
        return new CsvReadResult(headerRow ?? [], rows);
    }

    /// <summary>Sniffs the delimiter by counting candidate separators on the first line.</summary>
    public static char DetectDelimiter(string filePath, CsvReaderOptions baseOptions)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        using var reader = Open(filePath, baseOptions);
        for (var i = 0; i < baseOptions.SkipRows; i++) reader.ReadLine();
        var firstLine = reader.ReadLine();
        // An empty first line, or a file with fewer lines than SkipRows, falls back to comma.
        if (string.IsNullOrEmpty(firstLine)) return ',';

        char best = ',';
        var maxCount = 0;
        // Each candidate is scored by the number of fields SplitLine produces, so separators
        // inside quotes are not counted, and the strict greater-than keeps the earlier candidate
        // on a tie. For "a;b;c", comma and tab give 1 field and semicolon gives 3, so ';' is
        // returned. A line with none of the candidates stays at comma.
        foreach (var delim in (ReadOnlySpan<char>)[',', ';', '\t'])
        {
            var count = SplitLine(firstLine, delim).Length;
            if (count > maxCount) { maxCount = count; best = delim; }
        }
        return best;
    }

    /// <summary>
    /// Walks the line once and tracks whether it is inside quotes; a delimiter ends a field only
    /// outside quotes. For a,"b,c",d the result is ["a","b,c","d"], and a trailing delimiter
    /// produces a final empty field.
    /// </summary>
    private static string[] SplitLine(string line, char delimiter)
    {
        var fields = new List<string>();
        var inQuotes = false;
        var start = 0;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted section is an escaped quote, so the second one
                // is skipped and the quoted state stays on.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') i++;
                else inQuotes = !inQuotes;
            }
            else if (c == delimiter && !inQuotes)
            {
                fields.Add(UnquoteField(line[start..i]));
                start = i + 1;
            }
        }
        // The text after the last delimiter is always added, so a line with no delimiter gives one
        // field.
        fields.Add(UnquoteField(line[start..]));
        return [.. fields];
    }

    /// <summary>
    /// Normalises one <see cref="SplitLine"/> cell: trims the padding users put
    /// around delimiters and removes a SINGLE pair of quote characters that
    /// wrapped the whole value (RFC-4180 quoted fields), collapsing doubled
    /// quotes inside it to single ones. Only the outermost pair is stripped —
    /// any further quotes left after unescaping are preserved rather than
    /// risking damage to the real value.
    /// </summary>
    private static string UnquoteField(string raw)
    {
        raw = raw.Trim();
        // For "say ""hi""" the outer pair is removed and the doubled quotes collapse, giving say
        // "hi". Trimming first means spaces outside the quotes do not prevent the unwrap.
        if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
            raw = raw[1..^1].Replace("\"\"", "\"");
        return raw;
    }
    /// <summary>
    /// Names are lower-cased before matching. Any other name goes to Encoding.GetEncoding, which
    /// throws for names it does not recognise.
    /// </summary>
    private static Encoding ResolveEncoding(string? name) => name?.ToLowerInvariant() switch
    {
        "utf-8" or "utf8" or null => Encoding.UTF8,
        "utf-16" or "utf16"       => Encoding.Unicode,
        "windows-1252" or "cp1252" => Encoding.GetEncoding(1252),
        _                          => Encoding.GetEncoding(name),
    };
}
