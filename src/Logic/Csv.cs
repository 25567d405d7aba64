using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Steady.Core.Json;

namespace Steady.Core.Logic;

/// <summary>Formula neutralization, quoting, CRLF joining.</summary>
public static partial class Csv
{
    /// <summary>
    /// Prefixes a cell whose first character would make a spreadsheet treat it as
    /// a formula. Plain negative numbers keep their sign.
    /// </summary>
    public static string NeutralizeFormula(string value)
    {
        // Tab and carriage return count as formula triggers here as well.
        if (value.Length == 0 || "=+-@\t\r".IndexOf(value[0]) < 0)
        {
            return value;
        }

        // Only plain signed decimals such as "-12.50" keep their sign. Anything like "-1+2" or
        // "=SUM()" gets a leading apostrophe.
        return PlainNumber().IsMatch(value) ? value : "'" + value;
    }

    /// <summary>Converts one cell to a CSV-safe string (escaped when quoting is needed).</summary>
    public static string Cell(object? value)
    {
        if (value is null)
        {
            return "";
        }

        // Numbers and dates are formatted with invariant culture, so the decimal separator is
        // never a comma. Other objects are written as JSON.
        string text = value switch
        {
            string asString => asString,
            bool asBool => asBool ? "true" : "false",
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => JsonSerializer.Serialize(value, SteadyJson.Options),
        };

        // Neutralizing happens before quoting, so the apostrophe ends up inside the quotes.
        text = NeutralizeFormula(text);
        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;
    }

    /// <summary>Builds CSV text from rows of cells, joined with CRLF.</summary>
    public static string ToCsv(IEnumerable<IEnumerable<object?>> rows)
        => string.Join("\r\n", rows.Select(row => string.Join(",", row.Select(Cell))));

    [GeneratedRegex("^[+-]?[0-9]+(\\.[0-9]+)?$")]
    private static partial Regex PlainNumber();
}
