// Stand-in for UnityEngine's Camera (the engine is not here): an orthographic camera
// (the UI and the game use no other). It looks down its local +z from its world position and rotation (scale
// does not count, as in the engine); the view is 2*orthographicSize high and aspect times that wide, mapped onto
// pixelRect (rect in viewport units of the target texture, or of the Screen). The conversions between world,
// viewport and screen points and ScreenPointToRay follow from that. Nothing is drawn (Render
// leaves the target blank).
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;
        public int cullingMask = -1;
        public float depth;
        public RenderTexture targetTexture;
        Rect mRect = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The first enabled camera tagged "MainCamera" in the scene, else null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in FindObjectsOfType(typeof(Camera)))
                {
                    Camera cam = (Camera)o;
                    if (cam.enabled && cam.CompareTag("MainCamera"))
                        return cam;
                }
                return null;
            }
        }

        /// <summary>Viewport rectangle in normalised units (0..1) of the target.</summary>
        public Rect rect
        {
            get { return mRect; }
            set { mRect = value; }
        }

        /// <summary>rect in pixels of the target texture, or of the Screen; clipped to the target.</summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                float x0 = Mathf.Clamp01(mRect.xMin), y0 = Mathf.Clamp01(mRect.yMin);
                float x1 = Mathf.Clamp01(mRect.xMax), y1 = Mathf.Clamp01(mRect.yMax);
                return new Rect(x0 * w, y0 * h, (x1 - x0) * w, (y1 - y0) * h);
            }
        }

        public int pixelWidth
        {
            get { return (int)pixelRect.width; }
        }

        public int pixelHeight
        {
            get { return (int)pixelRect.height; }
        }

        /// <summary>Width over height of pixelRect.</summary>
        public float aspect
        {
            get
            {
                Rect pr = pixelRect;
                return pr.height > 0f ? pr.width / pr.height : 1f;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreen(WorldToViewport(position));
        }

        /// <summary>position.z is the distance in front of the camera.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorld(ScreenToViewport(position));
        }

        /// <summary>A ray from the near plane at the screen point, along the camera's forward.</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 v = ScreenToViewport(position);
            v.z = nearClipPlane;
            return new Ray(ViewportToWorld(v), transform.rotation * Vector3.forward);
        }

        /// <summary>Draws nothing: there is no device, and the target texture stays blank.</summary>
        public void Render()
        {
        }

        Vector3 WorldToViewport(Vector3 world)
        {
            Transform t = transform;
            Vector3 local = Quaternion.Inverse(t.rotation) * (world - t.position);
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            return new Vector3(
                halfW != 0f ? local.x / (2f * halfW) + 0.5f : 0.5f,
                halfH != 0f ? local.y / (2f * halfH) + 0.5f : 0.5f,
                local.z);
        }

        Vector3 ViewportToWorld(Vector3 v)
        {
            Transform t = transform;
            float halfH = orthographicSize, halfW = orthographicSize * aspect;
            Vector3 local = new Vector3((v.x - 0.5f) * 2f * halfW, (v.y - 0.5f) * 2f * halfH, v.z);
            return t.position + t.rotation * local;
        }

        Vector3 ViewportToScreen(Vector3 v)
        {
            Rect pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }

        Vector3 ScreenToViewport(Vector3 s)
        {
            Rect pr = pixelRect;
            return new Vector3(
                pr.width != 0f ? (s.x - pr.x) / pr.width : 0f,
                pr.height != 0f ? (s.y - pr.y) / pr.height : 0f,
                s.z);
        }
    }
}
