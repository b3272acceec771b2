// Stand-in for the Unity engine as the V Rising client exposes it through IL2CPP interop. It holds only
// the members that the plug-in and the EclipsePlus stand-in use: objects that can be destroyed, game
// objects with components, a real parent/child tree, a clock and the list of live objects.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly Dictionary<IntPtr, Object> ByPointer = new Dictionary<IntPtr, Object>();
        internal readonly Object Native; // the object this wrapper views: itself, unless built from a pointer
        internal readonly IntPtr Ptr;
        private string _name;
        private bool _destroyed;

        public Object()
        {
            Native = this;
            Ptr = (IntPtr)(ByPointer.Count + 1);
            ByPointer[Ptr] = this;
            Live.Add(this);
        }

        // A second wrapper of the object at that pointer, as in IL2CPP: not a new live object.
        protected Object(IntPtr pointer)
        {
            Native = ByPointer[pointer];
            Ptr = pointer;
        }

        public string name
        {
            get => Native is Component c ? c.gameObject.name : Native._name;
            set { if (Native is Component c) c.gameObject.name = value; else Native._name = value; }
        }

        /// <summary>
        /// Destruction happens at once, so == null is true right after the call, unlike Unity,
        /// where Object.Destroy takes effect at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.Native.OnDestroy(); }

        internal virtual void OnDestroy()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Native._destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && a.Native == (object)b.Native;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)Attach((Component)Activator.CreateInstance(typeof(T)));

        public Component AddComponent(Il2CppSystem.Type componentType) => Attach((Component)Activator.CreateInstance(componentType.SystemType));

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Il2CppSystem.Type type) => Components.FirstOrDefault(type.SystemType.IsInstanceOfType);

        // An added RectTransform becomes the object's transform, in the old one's place in the tree.
        private Component Attach(Component component)
        {
            component.Owner = this;
            if (component is Transform t)
            {
                if (transform != null)
                {
                    t.TakePlaceOf(transform);
                    Components.Remove(transform);
                }
                transform = t;
            }
            Components.Add(component);
            return component;
        }

        internal override void OnDestroy()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component c in Components.ToArray()) c.OnDestroy();
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public Component() { }
        protected Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => ((Component)Native).Owner;
        public Transform transform => gameObject.transform;
        public IntPtr Pointer => Ptr;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);

        internal override void OnDestroy()
        {
            gameObject.Components.Remove(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        protected Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Only direct children are matched, and only by exact name, whereas Unity's Transform.Find
        /// also accepts a slash-separated path such as "a/b".
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.name == n);

        /// <summary>
        /// worldPositionStays is ignored and no position is kept or adjusted, unlike Unity, which
        /// keeps the world position when the flag is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
        }

        public void SetAsLastSibling() => SetParent(parent, false);

        internal void TakePlaceOf(Transform old)
        {
            parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = this;
            foreach (Transform c in old.Children) { c.parent = this; Children.Add(c); }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Sprite : Object { }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float _skipped;

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds + _skipped;

        // For the host: moves the clock forward so that cooldowns pass without waiting.
        public static void Advance(float seconds) => _skipped += seconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }
}
