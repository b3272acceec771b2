// Stand-in for Unity's UI components (UnityEngine.UI, UnityEngine.Events, TextMeshPro) as the V Rising
// client exposes them through IL2CPP interop: plain components that hold what is set on them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
        public float minWidth { get; set; }
        public float minHeight { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint }

        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    // Clips what its object's children draw to the object's rectangle.
    public class RectMask2D : Behaviour { }
}

namespace UnityEngine.Events
{
    // As with IL2CPP delegates, a System.Action converts to it and back.
    public class UnityAction
    {
        private readonly Action _action;

        private UnityAction(Action action) { _action = action; }

        public static implicit operator UnityAction(Action action) => new UnityAction(action);
        public static implicit operator Action(UnityAction call) => call._action;
    }

    public class UnityEvent
    {
        private readonly List<Action> _calls = new List<Action>();

        public void AddListener(Action call) => _calls.Add(call);

        public void RemoveAllListeners() => _calls.Clear();

        // For the host: a click.
        public void Invoke()
        {
            foreach (Action call in _calls.ToArray()) call();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TextMeshProUGUI : Behaviour
    {
        private string _text = "";
        private Color _color = new Color(1f, 1f, 1f, 1f);
        private float _fontSize = 14f;
        private TextAlignmentOptions _alignment;
        private bool _enableWordWrapping = true, _raycastTarget = true;
        private UnityEngine.Object _font;

        public TextMeshProUGUI() { }

        // A second view of the same text component: what is set through it shows on the component.
        public TextMeshProUGUI(IntPtr pointer) : base(pointer) { }

        private TextMeshProUGUI Self => (TextMeshProUGUI)Native;

        public string text { get => Self._text; set => Self._text = value; }
        public Color color { get => Self._color; set => Self._color = value; }
        public float fontSize { get => Self._fontSize; set => Self._fontSize = value; }
        public TextAlignmentOptions alignment { get => Self._alignment; set => Self._alignment = value; }
        public bool enableWordWrapping { get => Self._enableWordWrapping; set => Self._enableWordWrapping = value; }
        public bool raycastTarget { get => Self._raycastTarget; set => Self._raycastTarget = value; }
        public UnityEngine.Object font { get => Self._font; set => Self._font = value; }
    }
}
