using System.IO;
using System.IO.Compression;
using System.Text;

// Writes small PNG files for the tests, the zlib data split over two IDAT chunks.
internal static class Png
{
    // scanlines: each row led by its filter byte. chunks: PLTE or tRNS, written before the data.
    internal static byte[] Make(int width, int height, int depth, int colour, byte[] scanlines, params (string Type, byte[] Data)[] chunks)
    {
        MemoryStream zlib = new MemoryStream();
        using (ZLibStream z = new ZLibStream(zlib, CompressionLevel.Optimal, true)) z.Write(scanlines);
        byte[] data = zlib.ToArray();
        MemoryStream png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), (byte)depth, (byte)colour, 0, 0, 0]);
        foreach ((string type, byte[] bytes) in chunks) Chunk(png, type, bytes);
        Chunk(png, "IDAT", data[..(data.Length / 2)]);
        Chunk(png, "IDAT", data[(data.Length / 2)..]);
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (byte b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
        }
        png.Write(BigEndian(data.Length));
        png.Write(body);
        png.Write(BigEndian((int)~crc));
    }

    private static byte[] BigEndian(int v) { return [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]; }
}
