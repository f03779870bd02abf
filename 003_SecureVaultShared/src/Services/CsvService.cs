using System.Text;

namespace SecureVault.Shared.Services;

// Minimal RFC-4180-style CSV reader/writer.
public static class CsvService
{
    private static readonly char[] Risky = new[] { '=', '+', '-', '@', '\t' };   // OWASP CSV-injection triggers

    public static string Escape(string field)
    {
        // A leading tab keeps spreadsheets from reading the cell as a formula; Parse takes it off
        // again.
        if (field.Length > 0 && Array.IndexOf(Risky, field[0]) >= 0) field = "\t" + field;   // neutralise spreadsheet formulas
        // Quotes are doubled inside a quoted field, so a"b becomes "a""b".
        return field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r')
            ? $"\"{field.Replace("\"", "\"\"")}\""
            : field;
    }

    public static string WriteRow(params string[] fields) => string.Join(",", fields.Select(Escape));

    /// <summary>Parses CSV text into header-keyed rows, skipping blank lines.</summary>
    public static List<Dictionary<string, string>> Parse(string content)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < content.Length; i++)
        {
            var ch = content[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // A doubled quote inside quotes is a literal quote; a single quote closes the
                    // quoted section.
                    if (i + 1 < content.Length && content[i + 1] == '"') { field.Append('"'); i++; } else inQuotes = false;
                }
                else field.Append(ch);
            }
            else if (ch == '"') inQuotes = true;
            else if (ch == ',') { current.Add(field.ToString()); field.Clear(); }
            else if (ch == '\r') { /* skip */ }
            else if (ch == '\n') { current.Add(field.ToString()); field.Clear(); rows.Add(current); current = new List<string>(); }
            else field.Append(ch);
        }
        // Handles a last row that has no trailing newline.
        if (field.Length > 0 || current.Count > 0) { current.Add(field.ToString()); rows.Add(current); }
        // Blank or whitespace-only lines become one-field rows and are removed, including before
        // the header.
        rows.RemoveAll(r => r.Count == 1 && string.IsNullOrWhiteSpace(r[0]));
        if (rows.Count == 0) return new List<Dictionary<string, string>>();
        var header = rows[0].Select(h => h.Trim()).ToList();
        var result = new List<Dictionary<string, string>>();
        for (var r = 1; r < rows.Count; r++)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Short rows leave missing columns absent, extra fields are dropped, and with a
            // duplicate header name the later column wins.
            // The tab that Escape put before a risky first character is taken off.
            for (var c = 0; c < header.Count && c < rows[r].Count; c++)
            {
                var v = rows[r][c];
                d[header[c]] = v.Length > 1 && v[0] == '\t' && Array.IndexOf(Risky, v[1]) >= 0 ? v[1..] : v;
            }
            result.Add(d);
        }
        return result;
    }

    /// <summary>Returns the first non-empty value among the given header names (case-insensitive).</summary>
    public static string Field(Dictionary<string, string> row, params string[] names)
    {
        foreach (var n in names)
            if (row.TryGetValue(n, out var v) && !string.IsNullOrEmpty(v)) return v;
        return "";
    }
}
