using System.Collections.Generic;

namespace UnityEngine
{
    // Stand-in for Unity's GameObject: a layer, a transform and the components added to it.
    public sealed class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public int layer { get; set; }
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            Component.s_live.Add(component);
            // Unity calls Awake before AddComponent returns.
            component.Call("Awake");
            return component;
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in m_components) component.OnDestroyed();
        }
    }
}
