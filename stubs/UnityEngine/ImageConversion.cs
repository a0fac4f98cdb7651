// Stand-in for Unity's ImageConversion, decoding through StbImageSharp.

using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // Resizes the texture to the image and fills it with RGBA32 rows bottom-up, as Unity
        // stores them; a DXT5 texture is compressed. False, as in Unity, for data it cannot decode.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int row = image.Width * 4;
            byte[] rgba = new byte[row * image.Height];
            for (int y = 0; y < image.Height; y++) Buffer.BlockCopy(image.Data, y * row, rgba, (image.Height - 1 - y) * row, row);
            tex.LoadRgba32(image.Width, image.Height, rgba);
            return true;
        }
    }
}
