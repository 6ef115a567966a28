/*
 * PlaceBeside takes the roomier side of the hub, and gives nothing when that side is too narrow.
 */
using AIHub.Core.Web;
using Xunit;

namespace AIHub.Tests;

public sealed class PanelGeometryTests
{
    private static readonly PixelRect Work = new(0, 0, 2560, 1400);

    [Theory]
    [InlineData(0, 1000, 480, 1000, 1560)]   // 右が広い
    [InlineData(1500, 1000, 480, 0, 1500)]   // 左が広い
    [InlineData(200, 2200, 480, -1, 0)]      // どちらも狭い
    public void PlacesOnTheRoomierSide(int x, int width, int min, int expectedX, int expectedWidth)
    {
        var g = PanelGeometry.PlaceBeside(new PixelRect(x, 100, width, 1200), Work, min);
        Assert.Equal(expectedX < 0 ? null : new PixelRect(expectedX, 100, expectedWidth, 1200), g);
    }
}
