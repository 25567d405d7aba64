/*
 * Holds three lowercase string constants naming exchange-rate source kinds.
 */
namespace Steady.Core.Models;

public static class ExchangeRateSources
{
    public const string Same = "same";
    public const string Daily = "daily";
    public const string Manual = "manual";
}
