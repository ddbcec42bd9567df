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
    }

    public partial class Outline : Shadow { }

    public partial class LayoutElement : MonoBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }

    public partial class GridLayoutGroup : MonoBehaviour { }

    public static partial class LayoutRebuilder
    {
        // No layout pass runs here; positions stay where the code put them.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
