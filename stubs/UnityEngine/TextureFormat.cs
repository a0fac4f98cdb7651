// Stand-in for Unity's TextureFormat: the two formats used here.

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, DXT5 = 12 }
}
