// Stand-in for the Unity engine's UI (UnityEngine.UI, UnityEngine.EventSystems, TMPro, RectTransform): components that hold what is set on them.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class CanvasGroup : Behaviour { public float alpha = 1f; }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        RectTransform _rt;
        public virtual Color color { get; set; } = Color.white;
        // A UI object's transform is a RectTransform; one made without it gets its own.
        public RectTransform rectTransform => transform as RectTransform ?? (_rt ??= new RectTransform());
    }
    public class MaskableGraphic : Graphic { }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top,
    }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }

    public class TextMeshPro : TMP_Text { }
}
