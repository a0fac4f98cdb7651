// Stand-in for Unity's physics: the layer collision matrix, and rays against the live box
// colliders, taken as axis-aligned boxes.

using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        private static readonly bool[,] s_ignored = new bool[32, 32];

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) { return s_ignored[layer1, layer2]; }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore) { s_ignored[layer1, layer2] = s_ignored[layer2, layer1] = ignore; }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (BoxCollider box in Component.s_live.OfType<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0 || (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)) continue;
                Vector3 from = origin - (box.transform.position + box.center);
                float[] o = { from.x, from.y, from.z }, d = { direction.x, direction.y, direction.z }, half = { box.size.x / 2, box.size.y / 2, box.size.z / 2 };
                // Slab test: the ray's entry and exit distances, clipped to [0, maxDistance].
                float enter = 0, exit = maxDistance;
                for (int i = 0; i < 3; i++)
                {
                    if (d[i] == 0) { if (Math.Abs(o[i]) > half[i]) exit = -1; continue; }
                    float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                // Only collider is filled in, leaving point, distance and normal at defaults that
                // Unity would set, and a box holding the origin counts as hit, which Unity does
                // not report.
                if (enter <= exit) hits.Add(new RaycastHit { collider = box });
            }
            return hits.ToArray();
        }
    }
}
