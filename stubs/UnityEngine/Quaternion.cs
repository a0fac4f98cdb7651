namespace UnityEngine
{
    // Stand-in for Unity's Quaternion: carried along with a position, never computed with.
    public struct Quaternion
    {
        public float x, y, z, w;
    }
}
