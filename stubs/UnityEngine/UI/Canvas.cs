// Stand-in for the engine (UnityEngine): canvases, canvas groups and renderers, fonts and text enums as data holders.
namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }

    public sealed partial class Font : Object
    {
        public Font() { }
    }

    public sealed partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        // Raised once a frame, after LateUpdate, where canvases would be drawn.
        public static event WillRenderCanvases willRenderCanvases;
        internal static void StubWillRender() => willRenderCanvases?.Invoke();

        public float scaleFactor { get; set; } = 1f;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed partial class CanvasRenderer : Component
    {
        float alpha = 1f;
        public void SetAlpha(float alpha) => this.alpha = alpha;
        public float GetAlpha() => alpha;
    }
}
