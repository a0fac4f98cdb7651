using System;
using System.Linq;
using System.Text;
using FastLoad;
using Xunit;

public class PngDecoderTests
{
    private static byte[] Rgba(byte[] png) { return PngDecoder.Decode(png).Rgba; }

    [Fact]
    public void UndoesEachFilterAndTurnsRowsBottomUp()
    {
        // Grey, 2x5, row y stored with filter y; the pixels are 10 20 / 30 50 / 40 45 / 60 70 / 50 90.
        byte[] rows = [0, 10, 20, 1, 30, 20, 2, 10, 251, 3, 40, 18, 4, 246, 30];
        PngDecoder.Image image = PngDecoder.Decode(Png.Make(2, 5, 8, 0, rows));
        Assert.Equal([2, 5], new[] { image.Width, image.Height });
        Assert.Equal([50, 90, 60, 70, 40, 45, 30, 50, 10, 20], image.Rgba.Where((b, i) => i % 4 == 0));
        Assert.Equal([50, 50, 50, 255], image.Rgba[..4]);
    }

    [Fact]
    public void DecodesEachColourTypeWithItsTransparency()
    {
        // RGB, tRNS names (4, 5, 6)
        Assert.Equal([1, 2, 3, 255, 4, 5, 6, 0], Rgba(Png.Make(2, 1, 8, 2, [0, 1, 2, 3, 4, 5, 6], ("tRNS", [0, 4, 0, 5, 0, 6]))));
        // 2-bit palette indices 0 1 2 1, tRNS gives the first two entries alpha
        Assert.Equal([10, 11, 12, 0, 20, 21, 22, 128, 30, 31, 32, 255, 20, 21, 22, 128],
            Rgba(Png.Make(4, 1, 2, 3, [0, 0b00_01_10_01], ("PLTE", [10, 11, 12, 20, 21, 22, 30, 31, 32]), ("tRNS", [0, 128]))));
        // 1-bit grey 1 0 1, tRNS names 0
        Assert.Equal([255, 255, 255, 255, 0, 0, 0, 0, 255, 255, 255, 255], Rgba(Png.Make(3, 1, 1, 0, [0, 0b1010_0000], ("tRNS", [0, 0]))));
        // grey and alpha
        Assert.Equal([7, 7, 7, 8], Rgba(Png.Make(1, 1, 8, 4, [0, 7, 8])));
        // 16-bit RGBA keeps the high bytes
        Assert.Equal([0x12, 0x56, 0x9A, 0xDE], Rgba(Png.Make(1, 1, 16, 6, [0, 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0])));
    }

    [Fact]
    public void BrokenFilesThrow()
    {
        byte[] png = Png.Make(1, 1, 8, 4, [0, 7, 8]);
        Assert.ThrowsAny<Exception>(() => PngDecoder.Decode(Encoding.ASCII.GetBytes("not a PNG file")));
        Assert.ThrowsAny<Exception>(() => PngDecoder.Decode(png[..^20]));
        png[28] = 1; // IHDR's interlace method: Adam7
        Assert.ThrowsAny<Exception>(() => PngDecoder.Decode(png));
    }
}
