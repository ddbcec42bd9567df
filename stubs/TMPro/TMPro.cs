// Stand-in for TextMesh Pro (TMPro): text components keep what is set. No drawing.
namespace TMPro
{
    public abstract partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
