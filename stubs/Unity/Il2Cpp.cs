// Stand-in for the IL2CPP interop layer (Il2CppInterop, Il2CppSystem) and for the two V Rising UI types
// that the plug-in finds by name at run time (SimpleStunButton, LocalizedText).
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppSystem
{
    public class Type
    {
        internal Type(System.Type systemType) { SystemType = systemType; }

        internal System.Type SystemType { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        /// <summary>
        /// Only wraps the managed type, where Il2CppInterop looks up the matching IL2CPP runtime
        /// type.
        /// </summary>
        public static Il2CppSystem.Type From(System.Type type) => new Il2CppSystem.Type(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Placeholder: WeaponPanelSynth.cs imports this namespace and uses none of its members.
    public static class ClassInjector { }
}

namespace StunShared.UI
{
    public class SimpleStunButton : Behaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
        public bool ForceHighlight { get; set; }
    }

    // A HUD text line.
    public class LocalizedText : Behaviour
    {
        public string String { get; private set; } = "";

        public void ForceSet(string value) => String = value;
    }
}
