using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace FastLoad
{
    // Keeps a coroutine waiting while DefeatScenariosManager still has its pending
    // CheckForLoadSceneDefeat invoke and either a loaded-scene defeat or an active defeat
    // scenario, but never past the given deadline.
    internal sealed class WaitForDefeatSetup : CustomYieldInstruction
    {
        private static readonly AccessTools.FieldRef<DefeatScenariosManager, bool> s_loadedSceneForDefeat = AccessTools.FieldRefAccess<DefeatScenariosManager, bool>("m_loadedSceneForDefeat");
        private static readonly AccessTools.FieldRef<DefeatScenariosManager, string> s_activeScenario = AccessTools.FieldRefAccess<DefeatScenariosManager, string>("m_activeDefeatScenarioID");
        /// <summary>
        /// Name of the method whose pending Invoke on DefeatScenariosManager marks set-up as
        /// unfinished.
        /// </summary>
        private const string Pending = "CheckForLoadSceneDefeat";

        private readonly float m_deadline;
        private bool m_done;
        private bool m_waited;
        private readonly Stopwatch m_watch = Stopwatch.StartNew();

        public WaitForDefeatSetup(float maxSeconds)
        {
            // realtimeSinceStartup ignores timeScale. For example, maxSeconds 5 at 12.0 s sets the
            // deadline to 17.0 s.
            m_deadline = Time.realtimeSinceStartup + maxSeconds;
        }

        public override bool keepWaiting
        {
            get
            {
                // Once finished, it stays finished even if the invoke is scheduled again.
                if (m_done) return false;
                DefeatScenariosManager m = DefeatScenariosManager.Instance;
                // A missing manager means there is nothing to wait for.
                bool invoked = m != null && m.IsInvoking(Pending) && (s_loadedSceneForDefeat(m) || !string.IsNullOrEmpty(s_activeScenario(m)));
                if (invoked && Time.realtimeSinceStartup < m_deadline)
                {
                    m_waited = true;
                    return true;
                }
                // Past the deadline, or nothing left to wait for.
                m_done = true;
                // Logged only when at least one frame was held. The first reason means the invoke
                // was still pending at the deadline.
                if (m_waited) Plugin.Log.LogInfo(string.Format("Defeat scenario set-up: waited {0} ms ({1})", m_watch.ElapsedMilliseconds, invoked ? "vanilla delay reached" : "done"));
                return false;
            }
        }
    }
}
