// Stand-in for Unity's Object.

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Frees the object's native memory in Unity; nothing here holds any.
        public static void Destroy(Object obj) { }
    }
}
