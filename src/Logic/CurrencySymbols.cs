namespace Steady.Core.Logic;

/// <summary>The sign a currency is usually written with.</summary>
public static class CurrencySymbols
{
  /// <summary>
  /// Keys match in any letter case, so "usd" and "USD" find the same sign. Signs written before the
  /// amount with a word end in a no-break space so the number never wraps away from them.
  /// </summary>
  private static readonly Dictionary<string, string> Symbols = new(StringComparer.OrdinalIgnoreCase)
  {
    ["USD"] = "$", ["EUR"] = "€", ["GBP"] = "£", ["JPY"] = "¥",
    ["TRY"] = "TRY\u00A0", ["INR"] = "₹", ["CNY"] = "CN¥", ["KRW"] = "₩", ["ILS"] = "₪", ["VND"] = "₫",
    ["CAD"] = "CA$", ["AUD"] = "A$", ["NZD"] = "NZ$", ["HKD"] = "HK$",
    ["MXN"] = "MX$", ["BRL"] = "R$", ["TWD"] = "NT$",
    ["XAF"] = "FCFA\u00A0", ["XOF"] = "F\u202FCFA\u00A0", ["XCD"] = "EC$", ["XPF"] = "CFPF\u00A0",
    ["PHP"] = "₱",
  };
  /// <summary>
  /// Also case-insensitive; a currency need not have a sign entry to be listed here.
  /// </summary>
  private static readonly HashSet<string> NoDecimals = new(StringComparer.OrdinalIgnoreCase)
  {
    "JPY", "KRW", "VND", "CLP", "ISK", "HUF", "PYG", "UGX", "XAF", "XOF", "XPF",
    "KMF", "RWF", "GNF", "BIF", "DJF", "VUV"
  };

  /// <remarks>An unlisted code stands in for the sign, upper-cased and followed by a no-break space.</remarks>
  public static string For(string currency)
  {
    // An empty or blank code would produce a sign that is only a no-break space, so it is refused.
    if (string.IsNullOrWhiteSpace(currency)) throw new ArgumentException(nameof(currency));
    // An unlisted code becomes its own sign, e.g. "chf" gives "CHF" plus a no-break space.
    return Symbols.TryGetValue(currency, out var sign) ? sign : $"{currency.ToUpperInvariant()}\u00A0";
  }

  /// <remarks>Whether the currency is written in whole units only.</remarks>
  public static bool ZeroDecimal(string currency)
    => NoDecimals.Contains(currency);
}
