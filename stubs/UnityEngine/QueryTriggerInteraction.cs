namespace UnityEngine
{
    // Stand-in for Unity's QueryTriggerInteraction.
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
