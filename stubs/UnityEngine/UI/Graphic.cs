// Stand-in for the engine UI (UnityEngine.UI): graphics, images and text keep what is set. No drawing.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform)), RequireComponent(typeof(CanvasRenderer))]
    public abstract partial class Graphic : MonoBehaviour
    {
        Material mat;
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// In this stub a graphic with no material set returns null. Unity's getter falls back to
        /// the graphic's default material.
        /// </summary>
        public virtual Material material { get => mat; set => mat = value; }
        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial360 = 4 }
        public enum OriginVertical { Bottom = 0 }
        public enum Origin360 { Top = 2 }

        float fill = 1f;
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        // Plain text metrics: about 0.55 em per character on the longest line.
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var line in (text ?? "").Split('\n')) longest = Mathf.Max(longest, line.Length);
                return Mathf.Ceil(longest * fontSize * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f));
            }
        }
    }
}
