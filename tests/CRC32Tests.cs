using System.Text;
using RocketLeagueReplayManager;
using Xunit;

// The message boxes are modal windows on one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CRC32Tests
{
    [Fact]
    public void GivesTheCheckValues()
    {
        Assert.Equal(0xDBFA7673u, CRC32.CalculateCrc(Encoding.ASCII.GetBytes("x123456789x"), 1, 9));
        Assert.Equal(0xEFCBF201u, CRC32.CalculateCrc(new byte[0], 0, 0));
    }
}
