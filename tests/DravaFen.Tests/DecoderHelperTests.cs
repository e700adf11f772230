using SymeBex.FenreRia.Models;
using Xunit;

namespace DravaFen.Tests;

public class DecoderHelperTests
{
    [Theory]
    [InlineData("NVIDIA GeForce GTX 1080", true)]
    [InlineData("NVIDIA GeForce RTX 3060", true)]
    [InlineData("NVIDIA GeForce GTX TITAN X", true)]
    [InlineData("NVIDIA Quadro K600", true)]
    [InlineData("NVIDIA GeForce MX550", true)]
    // No prefix and a number from 830 to 945: too old.
    [InlineData("NVIDIA GeForce 920MX", false)]
    // Among prefix-less MX cards only the MX550 decodes.
    [InlineData("NVIDIA GeForce MX450", false)]
    // GTX 920 to 940 is refused only with the MX suffix.
    [InlineData("NVIDIA GeForce GTX 930 MX", false)]
    [InlineData("NVIDIA GeForce GTX 930", true)]
    [InlineData("NVIDIA GeForce RTX MX570 A", false)]
    // Kepler professional cards ending in 500 or 520 are refused.
    [InlineData("NVIDIA Quadro K520", false)]
    [InlineData("Intel(R) UHD Graphics 630", false)]
    public void NvidiaH264DecodingFollowsTheCardName(string gpu, bool canDecode)
    {
        Assert.Equal(canDecode, DecoderHelper.CanNvidiaDecodeH264(gpu));
    }
}
