// Stand-in for the engine UI (UnityEngine.UI): masks, shadow effects and layout components as data holders.
namespace UnityEngine.UI
{
    public partial class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public partial class RectMask2D : MonoBehaviour { }

    public partial class Shadow : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public partial class Outline : Shadow { }

    public partial class LayoutElement : MonoBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
    }

    public partial class GridLayoutGroup : MonoBehaviour
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
    }

    public static partial class LayoutRebuilder
    {
        // No layout pass runs here; positions stay where the code put them.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
