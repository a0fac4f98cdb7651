namespace UnityEngine
{
    // Stand-in for Unity's TextureFormat: the two formats used here.
    public enum TextureFormat { RGBA32 = 4, DXT5 = 12 }
}
