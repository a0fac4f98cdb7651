// Stand-in for Unity's GameObject: a layer and a transform; the components added to it join the
// live ones.

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        public int layer { get; set; }
        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Component.s_live.Add(component);
            // Unity calls Awake before AddComponent returns.
            component.Call("Awake");
            return component;
        }
    }
}
