// Stand-in for Unity's CustomYieldInstruction: the frame loop holds a coroutine while
// MoveNext, which is keepWaiting, is true.

using System.Collections;

namespace UnityEngine
{
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }
}
