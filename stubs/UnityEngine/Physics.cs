// Stand-in for UnityEngine's Collider, BoxCollider, Physics, Renderer and MeshRenderer (the engine
// is not here): a BoxCollider is a box of `size` around `center` in its transform's local space (so it turns and
// scales with the object); Physics.Raycast tests the ray against every enabled BoxCollider on an active object
// of the scene whose layer is in the mask, and answers the nearest hit in front of the ray's origin (a ray
// starting inside a box does not hit it, as in the engine). Renderers draw nothing.
using System;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        public bool enabled = true;

        /// <summary>Distance along the ray to where it enters the collider, if it does (at or after the origin).</summary>
        internal virtual bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            return false;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Intersect(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Transform t = transform;
            // In local space the box is axis-aligned; the ray's parameter is the same there (an affine map).
            Vector3 o = t.InverseTransformPoint(ray.origin);
            Vector3 d = t.InverseTransformVector(ray.direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = o[i], di = d[i];
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < min[i] || oi > max[i])
                        return false;
                    continue;
                }
                float t0 = (min[i] - oi) / di, t1 = (max[i] - oi) / di;
                if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                if (t0 > enter) { enter = t0; axis = i; }
                if (t1 < exit) exit = t1;
                if (enter > exit)
                    return false;
            }
            if (axis < 0 || enter < 0f || enter > maxDistance)
                return false;
            Vector3 localNormal = Vector3.zero;
            localNormal[axis] = d[axis] > 0f ? -1f : 1f;
            hit.m_Collider = this;
            hit.distance = enter;
            hit.point = ray.GetPoint(enter);
            hit.normal = t.TransformDirection(localNormal);
            return true;
        }
    }

    public static partial class Physics
    {
    }

    public partial class Renderer : Component
    {
    }

    public partial class MeshRenderer : Renderer
    {
    }
}
