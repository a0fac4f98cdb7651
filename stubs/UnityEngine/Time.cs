// Stand-in for Unity's Time: a real clock from start-up.

using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }
    }
}
