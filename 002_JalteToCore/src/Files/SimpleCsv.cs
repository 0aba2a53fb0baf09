/*
 * Parses a CSV file into rows of header-to-value dictionaries and writes rows back out with
 * quoting. ReadRows splits each line with Split, which handles quoted fields and doubled quotes.
 * Num and Text then pull typed values from a row by trying several column names in turn. Write
 * quotes fields through Esc, so a value containing a comma or a quote reads back whole through
 * Split.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalteTo.Core.Files;

/// <summary>
/// Leitura e escrita simples de <c>csv</c>: a primeira linha é o cabeçalho e
/// cada linha seguinte vira um dicionário coluna → valor.
/// </summary>
public static class SimpleCsv
{
    /// <summary>
    /// Returns an empty list instead of throwing when the path is blank, the file is missing or
    /// cannot be read, or there is no line after the header.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadRows(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Array.Empty<IReadOnlyDictionary<string, string>>();

        string[] lines;
        try   { lines = File.ReadAllLines(path); }
        catch (IOException)          { return Array.Empty<IReadOnlyDictionary<string, string>>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<IReadOnlyDictionary<string, string>>(); }
        if (lines.Length < 2)
            return Array.Empty<IReadOnlyDictionary<string, string>>();

        var header = Split(lines[0]);
        var rows = new List<IReadOnlyDictionary<string, string>>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var fields = Split(lines[i]);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Fields pair with header columns by position, so a short row leaves later columns
            // absent and extra fields are dropped; a repeated header name keeps the later column's
            // value.
            for (var c = 0; c < header.Length && c < fields.Length; c++)
                row[header[c]] = fields[c];
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Tries each name in order and returns the first value that parses, so a present but
    /// unparsable value is skipped rather than ending the search. Invariant culture with
    /// NumberStyles.Number accepts thousands separators, so a quoted "1,234.5" yields 1234.5.
    /// </summary>
    public static decimal? Num(IReadOnlyDictionary<string, string> row, params string[] names)
    {
        foreach (var n in names)
            if (row.TryGetValue(n, out var raw) &&
                decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
                return v;
        return null;
    }

    /// <summary>
    /// Returns the first non-blank value among the names, trimmed, or null if none has one.
    /// </summary>
    public static string? Text(IReadOnlyDictionary<string, string> row, params string[] names)
    {
        foreach (var n in names)
            if (row.TryGetValue(n, out var raw) && !string.IsNullOrWhiteSpace(raw))
                return raw.Trim();
        return null;
    }

    /// <summary>
    /// Escreve o CSV com cabeçalho e linhas. Campos com <c>,</c>, <c>"</c> ou
    /// quebra de linha vão entre aspas, com aspa interna duplicada.
    /// </summary>
    public static void Write(
        string path,
        IReadOnlyList<string> header,
        IEnumerable<IReadOnlyList<string>> rows)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        var lines = new List<string> { string.Join(",", header.Select(Esc)) };
        foreach (var row in rows)
            lines.Add(string.Join(",", row.Select(Esc)));

        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Escapa um campo de csv: sem isto, um valor com vírgula deslocaria as colunas.
    /// </summary>
    private static string Esc(string value)
    {
        var v = value ?? "";
        return v.Contains(',') || v.Contains('"') || v.Contains('\n')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }

    /// <summary>
    /// Walks the line once with a quoted flag: commas split only outside quotes, and "" inside
    /// quotes adds one quote. For a,"b,""c""",d the fields are a, b,"c" and d; each field is
    /// trimmed, and a trailing comma gives an empty last field.
    /// </summary>
    private static string[] Split(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = false;
                }
                else current.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { fields.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(ch);
        }
        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }
}
