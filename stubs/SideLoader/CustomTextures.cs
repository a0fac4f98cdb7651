// Stand-in for SideLoader's texture loading: decodes the PNG on the calling thread.

using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SideLoader
{
    public static class CustomTextures
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Texture2D LoadTexture(string path, bool mipmap, bool linear)
        {
            if (!File.Exists(path)) return null;
            Texture2D texture = new Texture2D(4, 4, TextureFormat.DXT5, mipmap, linear);
            ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            return texture;
        }
    }
}
