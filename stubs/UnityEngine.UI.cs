// Stand-in for the engine's UI parts (UnityEngine.UI, UnityEngine.Events and TextMeshPro): the
// graphics, the toggle and the layout components hold what is set on them; nothing is drawn or
// laid out.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) => _calls += call;
        public void Invoke(T0 arg0) => _calls?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic { public string text; }
    public class ToggleGroup : MonoBehaviour { }

    public class Toggle : MonoBehaviour
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        /// <summary>
        /// The group is only stored in this stub; in Unity a toggle group switches its other
        /// toggles off.
        /// </summary>
        public ToggleGroup group;
        private bool _isOn;

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn != value)
                    onValueChanged.Invoke(_isOn = value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }

    public class LayoutGroup : MonoBehaviour { public RectOffset padding; }

    public class HorizontalLayoutGroup : LayoutGroup
    {
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }

        public FitMode horizontalFit, verticalFit;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing in this stub; Unity recalculates the layout of the given root and its
        /// children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
    public enum TextAlignmentOptions { Left }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public UnityEngine.Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
