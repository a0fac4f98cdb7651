// Stand-in for Unity's Component. The live list is what the frame loop and physics walk.

using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal static readonly List<Component> s_live = new List<Component>();

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        // Unity's messages (Awake, Update, an Invoke) reach private methods by name.
        internal void Call(string method)
        {
            MethodInfo target = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (target != null) target.Invoke(this, null);
        }
    }
}
