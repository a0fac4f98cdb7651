// Stand-in for Unity's MonoBehaviour, with the part of Unity's player loop that runs it:
// RunFrame is one frame.

using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        private sealed class Routine
        {
            public IEnumerator Body;
            public object Wait;
            public float Until;
        }

        private readonly List<Routine> m_routines = new List<Routine>();
        private readonly Dictionary<string, float> m_invokes = new Dictionary<string, float>();

        public void StartCoroutine(IEnumerator routine)
        {
            Routine r = new Routine { Body = routine };
            // Unity runs a new coroutine up to its first yield at once.
            if (Resume(r)) m_routines.Add(r);
        }

        public void Invoke(string methodName, float time) { m_invokes[methodName] = Time.realtimeSinceStartup + time; }

        public bool IsInvoking(string methodName) { return m_invokes.ContainsKey(methodName); }

        // Update of every live behaviour, then the invokes that are due, then the coroutines.
        public static void RunFrame()
        {
            List<MonoBehaviour> live = s_live.OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live) b.Call("Update");
            foreach (MonoBehaviour b in live)
                foreach (string due in b.m_invokes.Where(i => i.Value <= Time.realtimeSinceStartup).Select(i => i.Key).ToList())
                {
                    b.m_invokes.Remove(due);
                    b.Call(due);
                }
            foreach (MonoBehaviour b in live)
                foreach (Routine r in b.m_routines.ToList())
                {
                    // null waits one frame, WaitForSeconds its time, an IEnumerator (such as a
                    // CustomYieldInstruction) until its MoveNext is false.
                    bool waiting = r.Wait is WaitForSeconds ? Time.realtimeSinceStartup < r.Until : r.Wait is IEnumerator e && e.MoveNext();
                    if (!waiting && !Resume(r)) b.m_routines.Remove(r);
                }
        }

        private static bool Resume(Routine r)
        {
            if (!r.Body.MoveNext()) return false;
            r.Wait = r.Body.Current;
            if (r.Wait is WaitForSeconds w) r.Until = Time.realtimeSinceStartup + w.m_Seconds;
            return true;
        }
    }
}
