// Stand-in for the Unity engine: GameObject, the holder of components, and PrimitiveType.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The shapes GameObject.CreatePrimitive can make.</summary>
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    /// <summary>An object in the world: a Transform plus the components added to it.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.owner = this;
            components.Add(transform);
            EngineLoop.Register(this);
        }

        public Transform transform { get; }

        public GameObject gameObject => this;

        /// <summary>Its own active flag.</summary>
        public bool activeSelf => active;

        /// <summary>Active itself and every parent is active.</summary>
        public bool activeInHierarchy
        {
            get
            {
                if (!active || destroyed) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Turns the object on or off. Turning on wakes components not yet awake and runs OnEnable;
        /// turning off runs OnDisable and stops the coroutines under it.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == active || destroyed) return;
            bool before = activeInHierarchy;
            active = value;
            bool after = activeInHierarchy;
            if (before == after) return;
            if (after) Activated(this);
            else Deactivated(this);
        }

        internal static void Activated(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b) b.Wake();
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Activated(child.gameObject);
            }
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b && b.enabled && b.awake) Messages.Call(b, "OnDisable");
                if (c is MonoBehaviour m) EngineLoop.StopCoroutinesOf(m);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Deactivated(child.gameObject);
            }
        }

        /// <summary>
        /// Adds a component: first what its [RequireComponent] attributes name (when missing),
        /// then Awake and OnEnable if the object is active.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type t in need.Types)
                {
                    if (t != null && GetComponent(t) == null) AddComponent(t);
                }
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour m) EngineLoop.Added(m);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        /// <summary>The first component that is a T (a class or an interface), or null.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found && !c.destroyed) return found;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            }
            return null;
        }

        /// <summary>Every component that is a T.</summary>
        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in components)
            {
                if (c is T found && !c.destroyed) list.Add(found);
            }
            return list.ToArray();
        }

        /// <summary>The first T on this object or below it, depth first; inactive objects only when asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
            {
                if (c is T found && !c.destroyed) list.Add(found);
            }
            foreach (Transform child in go.transform.children)
            {
                Collect(child.gameObject, includeInactive, list);
            }
        }

        /// <summary>A new object with the collider the engine puts on that shape.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Physics.AddPrimitiveCollider(go, type);
            return go;
        }

        /// <summary>The first active object with this name, or null.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in EngineLoop.Find<GameObject>())
            {
                if (go.name == name) return go;
            }
            return null;
        }
    }
}
