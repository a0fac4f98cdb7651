// Stand-in for BepInEx's log source: "[Level : source] text" lines on the console.

using System;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) { m_source = sourceName; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogMessage(object data) { Log("Message", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        /// <summary>
        /// Goes straight to the console, whereas BepInEx hands events to listeners.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[{0} : {1}] {2}", level, m_source, data); }
    }
}
