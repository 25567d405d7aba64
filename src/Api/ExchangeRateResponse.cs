/*
 * Carries a nullable exchange rate and its date as text.
 */
namespace Steady.Core.Api;

public sealed record ExchangeRateResponse
{
    public double? Rate { get; init; }
    public string Date { get; init; } = default!;
}
