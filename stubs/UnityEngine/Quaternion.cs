// Stand-in for Unity's Quaternion: carried along with a position, never computed with.

namespace UnityEngine
{
    public struct Quaternion { }
}
