// Stand-in for the Unity engine: UnityEngine.Object, the base of everything the engine owns.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of engine objects. A destroyed object compares equal to null ("fake null"), and an
    /// object converts to false when it is null or destroyed.
    /// </summary>
    public class Object
    {
        private string ownName = "";

        /// <summary>Set once the object has really gone (end of the frame it was destroyed in).</summary>
        internal bool destroyed;

        /// <summary>Set when Destroy was called; the object goes at the end of the frame.</summary>
        internal bool destroyPending;

        /// <summary>A component shares its GameObject's name.</summary>
        public string name
        {
            get { return this is Component c && c.gameObject is GameObject go ? go.name : ownName; }
            set
            {
                if (this is Component c && c.gameObject is GameObject go) go.name = value;
                else ownName = value ?? "";
            }
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return IsNull(this) ? "null" : name + " (" + GetType().Name + ")";
        }

        /// <summary>Removes a GameObject (with its children) or a component at the end of this frame.</summary>
        public static void Destroy(Object obj)
        {
            EngineLoop.Destroy(obj, 0f);
        }

        /// <summary>Removes the object once t seconds of game time have passed.</summary>
        public static void Destroy(Object obj, float t)
        {
            EngineLoop.Destroy(obj, t);
        }

        /// <summary>There is only one scene here, so every object already survives; nothing to do.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>The first live component (or GameObject) of type T on an active GameObject, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in EngineLoop.Find<T>()) return found;
            return null;
        }

        /// <summary>Every live component (or GameObject) of type T on active GameObjects, oldest first.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return new List<T>(EngineLoop.Find<T>()).ToArray();
        }
    }
}
