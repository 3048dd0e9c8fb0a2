// Stand-in for Unity's legacy UI (namespace UnityEngine.UI): a Text component and the layout
// components the plugin reads. Layout is not simulated; the rebuild calls do nothing.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight { get; set; } = -1f;
    }

    public class VerticalLayoutGroup : Behaviour
    {
    }

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
