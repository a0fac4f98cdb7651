namespace UnityEngine
{
    // Stand-in for Unity's Object. Destroy takes a game object's components out of the frame loop
    // and out of physics.
    public class Object
    {
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj != null) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }
    }
}
