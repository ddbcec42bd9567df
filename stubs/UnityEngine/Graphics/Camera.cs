// Stand-in for the engine (UnityEngine): cameras as plain pinhole projections, screen size set by the host, lights as data.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ColorSpace { Linear = 1 }
    public enum LightType { Point = 2 }

    public static partial class Screen
    {
        // The host may set the size; it defaults to 1920 x 1080.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static partial class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public partial class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;

        public Camera() { all.Add(this); }
        static Camera() { StubEngine.OnReset += () => all.Clear(); }

        // The first enabled, active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c == null);
                foreach (var c in all) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Pinhole projection from the camera's position and rotation; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float scale = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1e-6f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, local.z);
            return new Vector3(Screen.width * 0.5f + local.x / local.z * scale, Screen.height * 0.5f + local.y / local.z * scale, local.z);
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
