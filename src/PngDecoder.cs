using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FastLoad
{
    // Decodes a PNG into the layout of Unity's RGBA32 LoadRawTextureData: 4 bytes a pixel, rows
    // bottom-up. Worker threads call it at once, so it keeps no shared state. A broken, cut short
    // or interlaced file throws, and the caller then leaves that file to SideLoader.
    internal static class PngDecoder
    {
        internal sealed class Image
        {
            public int Width;
            public int Height;
            public byte[] Rgba;
        }

        private static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static Image Decode(byte[] png)
        {
            if (png.Length < 8 || !s_signature.SequenceEqual(png.Take(8))) throw new InvalidDataException("Not a PNG file");
            int width = 0, height = 0, depth = 8, colour = 0;
            byte[] palette = null, trns = null;
            MemoryStream idat = new MemoryStream();
            // Each chunk is a big-endian length, a four-letter type, the data and a CRC, which is
            // not checked.
            for (int pos = 8, next; ; pos = next)
            {
                int length = pos + 8 <= png.Length ? BigEndian(png, pos) : -1;
                next = pos + 12 + length;
                if (length < 0 || next > png.Length) throw new InvalidDataException("PNG cut short");
                string type = Encoding.ASCII.GetString(png, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = BigEndian(png, data);
                    height = BigEndian(png, data + 4);
                    depth = png[data + 8];
                    colour = png[data + 9];
                    if (png[data + 12] != 0) throw new NotSupportedException("Interlaced PNG");
                }
                else if (type == "PLTE") palette = Slice(png, data, length);
                else if (type == "tRNS") trns = Slice(png, data, length);
                else if (type == "IDAT") idat.Write(png, data, length); // several IDATs form one zlib stream
                else if (type == "IEND") break;
            }

            // Samples a pixel: 3 for RGB (type 2), 2 for grey and alpha (4), 4 for RGBA (6), else 1,
            // a grey value (0) or a palette index (3).
            int channels = colour == 2 ? 3 : colour == 4 ? 2 : colour == 6 ? 4 : 1;
            int stride = (width * channels * depth + 7) / 8;
            // Filters look back one pixel, or one byte when a pixel is smaller than that.
            int bpp = Math.Max(1, channels * depth / 8);
            byte[] raw = new byte[height * (stride + 1)];
            // The zlib stream is a two-byte header, deflate data and a checksum that is not checked.
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
                for (int read = 0, n; read < raw.Length; read += n)
                    if ((n = inflate.Read(raw, read, raw.Length - read)) == 0) throw new InvalidDataException("PNG cut short");

            byte[] rgba = new byte[width * height * 4];
            int[] s = new int[channels];
            for (int y = 0; y < height; y++)
            {
                int row = y * (stride + 1) + 1;
                Unfilter(raw, raw[row - 1], row, y > 0 ? row - stride - 1 : -1, stride, bpp);
                // Unity's rows run bottom-up, so the first PNG row is the last one out.
                for (int x = 0, o = (height - 1 - y) * width * 4; x < width; x++, o += 4)
                {
                    for (int c = 0; c < channels; c++) s[c] = Sample(raw, row, x * channels + c, depth);
                    if (colour == 3)
                    {
                        Buffer.BlockCopy(palette, s[0] * 3, rgba, o, 3);
                        rgba[o + 3] = trns != null && s[0] < trns.Length ? trns[s[0]] : (byte)255;
                        continue;
                    }
                    bool grey = colour == 0 || colour == 4;
                    rgba[o] = ToByte(s[0], depth);
                    rgba[o + 1] = ToByte(s[grey ? 0 : 1], depth);
                    rgba[o + 2] = ToByte(s[grey ? 0 : 2], depth);
                    // tRNS names one grey or RGB value, as 16-bit samples, that is fully transparent.
                    bool transparent = trns != null && (colour == 0 || colour == 2);
                    for (int c = 0; c < channels && transparent; c++) transparent = (trns[c * 2] << 8 | trns[c * 2 + 1]) == s[c];
                    rgba[o + 3] = colour == 4 || colour == 6 ? ToByte(s[channels - 1], depth) : transparent ? (byte)0 : (byte)255;
                }
            }
            return new Image { Width = width, Height = height, Rgba = rgba };
        }

        // Undoes one row's filter in place; prior is -1 on the first row, where the row above is
        // taken as zeros.
        private static void Unfilter(byte[] raw, int filter, int row, int prior, int stride, int bpp)
        {
            for (int i = 0; i < stride; i++)
            {
                int a = i >= bpp ? raw[row + i - bpp] : 0;
                int b = prior >= 0 ? raw[prior + i] : 0;
                int c = i >= bpp && prior >= 0 ? raw[prior + i - bpp] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                switch (filter)
                {
                    case 0: break;
                    case 1: raw[row + i] += (byte)a; break;
                    case 2: raw[row + i] += (byte)b; break;
                    case 3: raw[row + i] += (byte)((a + b) / 2); break;
                    case 4: raw[row + i] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c); break;
                    default: throw new InvalidDataException("Unknown PNG filter " + filter);
                }
            }
        }

        // One sample at its own depth: 1, 2 or 4 bits packed from the high bit, 8, or 16 big-endian.
        private static int Sample(byte[] raw, int row, int index, int depth)
        {
            if (depth == 16) return raw[row + index * 2] << 8 | raw[row + index * 2 + 1];
            if (depth == 8) return raw[row + index];
            int bit = index * depth;
            return raw[row + bit / 8] >> (8 - depth - bit % 8) & ((1 << depth) - 1);
        }

        // 16-bit samples keep their high byte; 1, 2 and 4-bit grey is stretched to 0..255.
        private static byte ToByte(int sample, int depth)
        {
            return (byte)(depth == 16 ? sample >> 8 : depth == 8 ? sample : sample * 255 / ((1 << depth) - 1));
        }

        private static int BigEndian(byte[] b, int i) { return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]; }

        private static byte[] Slice(byte[] b, int start, int length)
        {
            byte[] part = new byte[length];
            Buffer.BlockCopy(b, start, part, 0, length);
            return part;
        }
    }
}
