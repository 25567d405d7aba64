using System.Reflection;
using System.Text.Json;

namespace Steady.Core.Logic;

// Reads the built-in region tables, loaded from an embedded resource: which
// country and default currency a device's evidence implies, whether the readings
// agree, and the names of countries and currencies per language.
public static class Regions
{
    /// <summary>
    /// Must stay the first static field: the static fields below are initialised in textual order
    /// and all read Tables.
    /// </summary>
    private static readonly Data Tables = Load();

    // Every currency the tables assign to some country, in ordinal order.
    public static IReadOnlyList<string> Currencies { get; } =
        Tables.Countries.Values.Select(v => v[1]).Distinct().Order(StringComparer.Ordinal).ToList();

    // Whether a code is one of the tables' currencies, compared exactly.
    public static bool IsSupportedCurrency(string value) => value is not null && CurrencySet.Contains(value);

    /// <summary>
    /// Declared after Currencies because it copies that list during static initialisation; placed
    /// above it, it would read a null list and fail on first use of the class.
    /// </summary>
    private static readonly HashSet<string> CurrencySet = new(Currencies);

    public static string NormalizeCurrency(string value, string fallback = "TRY")
    {
        // A null or blank input becomes "", which is never a table currency, so it yields the
        // fallback.
        var v = (value ?? "").Trim().ToUpperInvariant();
        return CurrencySet.Contains(v) ? v : fallback;
    }

    // The region implied by a device locale — its country code, or "" when the
    // locale names none.
    public static string LocaleCountry(string locale) =>
        (locale ?? "").Replace('_', '-').Split('-')
            .Skip(1).FirstOrDefault(p => p.Length == 2 && p.All(char.IsAsciiLetter))?
            .ToUpperInvariant() is { } c && Tables.Countries.ContainsKey(c) ? c : "";

    // The country an input names, uppercased — or "" when the tables have no
    // entry for it.
    private static string Known(string country) => Tables.Countries.ContainsKey((country ?? "").ToUpperInvariant()) ? (country ?? "").ToUpperInvariant() : "";

    /// <summary>
    /// Throws KeyNotFoundException for a code the tables lack, so callers pass only results of
    /// Known or LocaleCountry, which are "" or a table key.
    /// </summary>
    private static string CurrencyOf(string country) => Tables.Countries[country][1];

    // The region a device appears to be in. The time zone outranks the network's
    // country, and both outrank the locale; a guess is confirmed when another
    // reading agrees on its currency.
    public static Guess? GuessRegion(string networkCountry, string ianaTimeZone, string locale)
    {
        Guess Make(string country, string basis, bool confirmed) => new(country, CurrencyOf(country), basis, confirmed);
        var network = Known(networkCountry);
        // The zone identifier is matched exactly as given, without case folding, and is mapped to
        // its country before the known-country check.
        var zone = Known(ianaTimeZone is not null && Tables.TimeZones.TryGetValue(ianaTimeZone, out var z) ? z : "");
        var localeCountry = LocaleCountry(locale);

        // A checked country is never empty, so a length test is enough to tell whether that
        // reading is present.
        if (network.Length > 0 && zone.Length > 0)
            return network == zone
                ? Make(network, "network and time zone", true)
                : Make(zone, "time zone", CurrencyOf(network) == CurrencyOf(zone) || (localeCountry.Length > 0 && CurrencyOf(localeCountry) == CurrencyOf(zone)));

        if (zone.Length > 0)
            return Make(zone, "time zone", localeCountry.Length > 0 && CurrencyOf(localeCountry) == CurrencyOf(zone));

        if (network.Length > 0)
            return Make(network, "network", localeCountry.Length > 0 && CurrencyOf(localeCountry) == CurrencyOf(network));

        // The locale alone is weaker evidence, so this guess is never confirmed.
        return localeCountry.Length > 0 ? Make(localeCountry, "region setting", false) : null;
    }

    // What a device's money should start in: an explicit pick, then the region's
    // currency, then the currency most used by the accounts, then EUR.
    public static string DefaultCurrency(string preference, Guess region, IEnumerable<string> accountCurrencies)
    {
        // "auto" means no explicit pick, so the region decides.
        if (preference is not null && preference != "auto" && IsSupportedCurrency(preference)) return preference;

        if (region is not null && IsSupportedCurrency(region.Currency)) return region.Currency;

        var byUse = accountCurrencies.Where(IsSupportedCurrency)
            .GroupBy(x => x).Select(g => (Code: g.Key, Count: g.Count()))
            .OrderByDescending(p => p.Count).FirstOrDefault();

        // With no supported account currency the tuple is default, so Code is null; on a tie in
        // counts, the currency seen first wins.
        return byUse.Code ?? "EUR";
    }

    // The codes offered for a quick pick: the given one first, then the accounts'
    // currencies by use, then a common list, keeping only supported codes. The
    // limit widens so that every account currency fits.
    public static List<string> QuickCurrencies(string first, IEnumerable<string> accountCurrencies, int limit = 5)
    {
        var byUse = accountCurrencies
            .GroupBy(x => x).Select(g => (Code: g.Key, Count: g.Count()))
            .OrderByDescending(p => p.Count).Select(p => p.Code).ToList();

        // Say limit is 5 and the accounts use 6 distinct codes: the cap becomes 7, so the first
        // code and every account code can fit.
        return Enumerable.Empty<string>().Append(first)
            .Concat(byUse).Concat(["EUR", "USD", "TRY", "GBP"])
            .Where(IsSupportedCurrency).Distinct().ToList()
            .Take(Math.Max(limit, 1 + byUse.Count)).ToList();
    }

    // A country's name in a language, falling back to the built-in English.
    public static string CountryName(string country, string language)
        => Tables.CountryNames.TryGetValue(language, out var names) && names.TryGetValue(country, out var name)
            ? name
            : Tables.Countries.TryGetValue(country, out var v) ? v[0] : country;

    /// <summary>
    /// A currency's name in a language, or the code itself when that language or currency has no
    /// entry.
    /// </summary>
    public static string CurrencyName(string currency, string language)
        => Tables.CurrencyNames.TryGetValue(language, out var names) && names.TryGetValue(currency, out var name) ? name : currency;

    // The time zone an operating-system zone information speaks for, as an IANA
    // identifier — or null where there is none to speak for.
    public static string IanaTimeZone(TimeZoneInfo zone) =>
        zone.HasIanaId ? zone.Id : TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : null;

    private static Data Load()
    {
        // The resource name has to match the embedded file's default namespace and folder, or this
        // throws.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Steady.Core.Resources.regions.json")
            ?? throw new InvalidOperationException("regions.json is missing from Steady.Core.");

        // Web defaults match the JSON's property names case-insensitively, so camelCase keys fill
        // the record.
        return JsonSerializer.Deserialize<Data>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidOperationException("regions.json could not be read.");
    }

    private sealed record Data(
        Dictionary<string, string[]> Countries,
        Dictionary<string, string> TimeZones,
        Dictionary<string, Dictionary<string, string>> CountryNames,
        Dictionary<string, Dictionary<string, string>> CurrencyNames);

    /// <summary>
    /// Basis says which readings the guess rests on; Confirmed is true only when another reading
    /// agrees on the currency.
    /// </summary>
    public sealed record Guess(string Country, string Currency, string Basis, bool Confirmed);
}
