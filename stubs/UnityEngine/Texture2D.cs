// Stand-in for Unity's Texture2D: the raw data stays in memory, as no GPU is here, and no mip
// levels are built.

using BCnEncoder.Encoder;
using BCnEncoder.Shared;

namespace UnityEngine
{
    public sealed class Texture2D : Object
    {
        private byte[] m_data = new byte[0];

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureFormat format { get; private set; }
        public int mipmapCount { get { return 1; } }

        public void LoadRawTextureData(byte[] data) { m_data = (byte[])data.Clone(); }

        public byte[] GetRawTextureData() { return (byte[])m_data.Clone(); }

        // Uploads to the GPU in Unity.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // RGBA32 into DXT5 (BC3), 16 bytes a 4x4 block.
        public void Compress(bool highQuality)
        {
            BcEncoder encoder = new BcEncoder(CompressionFormat.Bc3);
            encoder.OutputOptions.GenerateMipMaps = false;
            encoder.OutputOptions.Quality = highQuality ? CompressionQuality.BestQuality : CompressionQuality.Fast;
            m_data = encoder.EncodeToRawBytes(m_data, width, height, PixelFormat.Rgba32)[0];
            format = TextureFormat.DXT5;
        }

        internal void LoadRgba32(int w, int h, byte[] rgba)
        {
            bool compress = format == TextureFormat.DXT5;
            width = w;
            height = h;
            format = TextureFormat.RGBA32;
            m_data = rgba;
            if (compress) Compress(false);
        }
    }
}
