using Steady.Core.Logic;

namespace Steady.Core.Tests;

public class RegionsTests
{
    [Fact]
    public void GuessRegion_NetworkAndTimeZoneAgree()
    {
        var guess = Regions.GuessRegion("tr", "Europe/Istanbul", "en-US");
        Assert.Equal(new Regions.Guess("TR", "TRY", "network and time zone", true), guess);
    }
}
