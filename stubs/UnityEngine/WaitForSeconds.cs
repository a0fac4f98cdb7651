// Stand-in for Unity's WaitForSeconds, whose delay is the field m_Seconds, as in Unity.

namespace UnityEngine
{
    public sealed class WaitForSeconds
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
}
