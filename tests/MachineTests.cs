/*
 * Probes Recommendation on both sides of each threshold: tier 2 needs at least 7680 Ram and 2048
 * Video, tier 3 needs 15360 and 6144, and falling short on either keeps the lower tier.
 */
using Xunit;

public class MachineTests
{
    [Theory]
    [InlineData(0, 0, 1)]
    [InlineData(7679, 8192, 1)]
    [InlineData(16384, 2047, 1)]
    [InlineData(7680, 2048, 2)]
    [InlineData(15359, 6144, 2)]
    [InlineData(15360, 6143, 2)]
    [InlineData(15360, 6144, 3)]
    public void RecommendationFollowsTheThresholds(ulong ram, ulong video, int tier)
    {
        var machine = new Machine { Ram = ram, Video = video };
        Assert.Equal(tier, machine.Recommendation);
    }
}
