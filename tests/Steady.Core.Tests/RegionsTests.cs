/*
 * Tests how Regions guesses a country and currency from the network country, the IANA time zone
 * and the locale, then picks default and quick currencies, cleans up currency codes and gives
 * localized names.
 */
using Steady.Core.Logic;

namespace Steady.Core.Tests;

public class RegionsTests
{
    [Fact]
    public void GuessRegion_WeighsTheReadings()
    {
        // When network and zone agree, both are named as the source, and the guess is confirmed.
        Assert.Equal(new Regions.Guess("TR", "TRY", "network and time zone", true), Regions.GuessRegion("tr", "Europe/Istanbul", "en-US"));
        // The time zone outranks the network; a shared currency confirms it.
        Assert.Equal(new Regions.Guess("DE", "EUR", "time zone", true), Regions.GuessRegion("FR", "Europe/Berlin", ""));
        // The zone wins over the US network. en-US shares no currency with Germany, so the guess
        // is not confirmed.
        Assert.Equal(new Regions.Guess("DE", "EUR", "time zone", false), Regions.GuessRegion("US", "Europe/Berlin", "en-US"));
        // de_AT uses EUR like the guess, so it confirms it. An underscore is accepted in the
        // locale.
        Assert.Equal(new Regions.Guess("DE", "EUR", "time zone", true), Regions.GuessRegion("US", "Europe/Berlin", "de_AT"));
        // With no zone, the network decides, and en-GB confirms it.
        Assert.Equal(new Regions.Guess("GB", "GBP", "network", true), Regions.GuessRegion("GB", "", "en-GB"));
        // The locale alone is never confirmed.
        Assert.Equal(new Regions.Guess("TR", "TRY", "region setting", false), Regions.GuessRegion("", "Mars/Base", "tr-TR"));
        // Nothing readable gives null.
        Assert.Null(Regions.GuessRegion("ZZ", "Mars/Base", "en"));
    }

    [Fact]
    public void Currencies_DefaultQuickAndNormalized()
    {
        var turkey = Regions.GuessRegion("TR", "", "")!;
        // A supported preference wins, and "auto" takes the currency of the guess.
        Assert.Equal("USD", Regions.DefaultCurrency("USD", turkey, ["EUR"]));
        Assert.Equal("TRY", Regions.DefaultCurrency("auto", turkey, ["EUR"]));
        // An unsupported preference with no guess falls back to the first account currency.
        Assert.Equal("GBP", Regions.DefaultCurrency("XYZ", null!, ["GBP", "EUR", "GBP", "XYZ"]));
        // With nothing at all to go on, the result is EUR.
        Assert.Equal("EUR", Regions.DefaultCurrency("auto", null!, []));

        // The default comes first, then the account currencies, then USD and GBP.
        Assert.Equal(["TRY", "EUR", "USD", "GBP"], Regions.QuickCurrencies("TRY", ["EUR"]));
        // Six account currencies widen a limit of five to seven.
        Assert.Equal(["CHF", "PLN", "CZK", "HUF", "SEK", "NOK", "DKK"],
            Regions.QuickCurrencies("CHF", ["PLN", "CZK", "HUF", "SEK", "NOK", "DKK", "PLN"]));

        // The code is trimmed and upper-cased. ABC is unsupported and becomes TRY when no fallback
        // is given.
        Assert.Equal("EUR", Regions.NormalizeCurrency(" eur "));
        Assert.Equal("TRY", Regions.NormalizeCurrency("ABC"));
        Assert.Equal("USD", Regions.NormalizeCurrency(null!, "USD"));
        Assert.Contains("JPY", Regions.Currencies);
        Assert.True(Regions.IsSupportedCurrency("EUR"));
        // The check is case-sensitive, so lower case fails.
        Assert.False(Regions.IsSupportedCurrency("eur"));
        // The country is the part after the separator, and "" when there is none.
        Assert.Equal(("DE", ""), (Regions.LocaleCountry("de_DE"), Regions.LocaleCountry("en")));
    }

    [Fact]
    public void Names_TranslatedOrEnglish()
    {
        Assert.Equal("Deutschland", Regions.CountryName("DE", "de"));
        Assert.Equal("Almanya", Regions.CountryName("DE", "tr"));
        // A language with no translation falls back to the English name. An unknown country code
        // is returned as it is.
        Assert.Equal("Germany", Regions.CountryName("DE", "fr"));
        Assert.Equal("ZZ", Regions.CountryName("ZZ", "en"));
        Assert.Equal("Türk lirası", Regions.CurrencyName("TRY", "tr"));
        Assert.Equal("Euro", Regions.CurrencyName("EUR", "en"));
        // An untranslated currency name falls back to the code, not to English.
        Assert.Equal("EUR", Regions.CurrencyName("EUR", "fr"));
        Assert.Equal("Europe/Istanbul", Regions.IanaTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul")));
    }
}
