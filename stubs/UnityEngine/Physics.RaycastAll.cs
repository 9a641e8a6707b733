// Stand-in for UnityEngine's Physics.RaycastAll (the engine is not here), beside Physics.cs: every enabled
// BoxCollider of an active scene object on a layer of the mask that the ray enters within maxDistance, in no
// particular order (as in the engine). NGUI's UICamera orders them itself (nearest first, widget depth on ties).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (Object o in Object.FindObjectsOfType(typeof(Collider)))
            {
                Collider c = (Collider)o;
                RaycastHit hit;
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0)
                    continue;
                if (c.Intersect(ray, maxDistance, out hit))
                    hits.Add(hit);
            }
            return hits.ToArray();
        }
    }
}
