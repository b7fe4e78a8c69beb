// Stand-in for the Unity engine: the player loop, the object registry and message calls.
// EngineLoop is stand-in-only API: Run (the program's frame loop), Step (one frame, for tests), Reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Drives the world frame by frame. Each frame: Start for components added since the last
    /// frame, Update on every enabled component of an active object, physics trigger messages,
    /// coroutines, then the objects destroyed in the frame go (OnDisable, OnDestroy).
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>The environment variable that moves Application.persistentDataPath.</summary>
        public const string DataFolderVariable = "UNITY_PERSISTENT_DATA_PATH";

        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> later = new List<KeyValuePair<Object, float>>();
        private static readonly List<Object> doomed = new List<Object>();

        /// <summary>Application.Quit was called.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>The code given to Application.Quit (0 for Quit()).</summary>
        public static int ExitCode { get; private set; }

        /// <summary>
        /// Runs the program: reads -batchmode and -executeMethod Class.Method, runs the
        /// [RuntimeInitializeOnLoadMethod] methods around buildScene, then frames at about 60 per
        /// second until Application.Quit. Returns the exit code.
        /// </summary>
        public static int Run(string[] args, Action buildScene)
        {
            bool batch = false;
            string method = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "-batchmode", StringComparison.OrdinalIgnoreCase)) batch = true;
                else if (string.Equals(args[i], "-executeMethod", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) method = args[++i];
            }
            Application.isBatchMode = batch;
            if (!batch) Input.StartTerminal();
            List<Assembly> assemblies = new List<Assembly>();
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null) assemblies.Add(entry);
            Assembly scene = buildScene?.Method.DeclaringType?.Assembly;
            GameAssembly = scene ?? entry;
            if (scene != null && !assemblies.Contains(scene)) assemblies.Add(scene);

            RunInitializers(assemblies, true);
            Guard(buildScene);
            RunInitializers(assemblies, false);
            if (method != null) Execute(assemblies, method);

            Stopwatch clock = Stopwatch.StartNew();
            double last = -1.0 / 60.0;
            while (!QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                float dt = (float)Math.Min(now - last, 1.0 / 3.0);
                last = now;
                Step(dt);
                double rest = last + 1.0 / 60.0 - clock.Elapsed.TotalSeconds;
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            foreach (MonoBehaviour m in behaviours.ToArray())
            {
                if (!m.destroyed) Messages.Call(m, "OnApplicationQuit");
            }
            DestroyAll(false);
            return ExitCode;
        }

        /// <summary>One frame with this frame time (seconds). Time.realtimeSinceStartup also moves by dt.</summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            Input.BeginFrame();

            // Start, for components that are now enabled on active objects; ones added by a Start
            // start in the same frame.
            for (int pass = 0; pass < 16 && toStart.Count > 0; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour m in toStart.ToArray())
                {
                    if (m.destroyed)
                    {
                        toStart.Remove(m);
                        continue;
                    }
                    if (!m.isActiveAndEnabled || m.destroyPending) continue;
                    toStart.Remove(m);
                    m.started = true;
                    any = true;
                    if (Messages.Call(m, "Start") is IEnumerator routine) StartCoroutine(m, routine);
                }
                if (!any) break;
            }

            foreach (MonoBehaviour m in behaviours.ToArray())
            {
                if (m.started && !m.destroyed && !m.destroyPending && m.isActiveAndEnabled) Messages.Call(m, "Update");
            }

            Physics.AfterUpdate();

            Coroutine[] waiting = coroutines.ToArray();
            Array.Sort(waiting, Coroutine.ByDue);
            foreach (Coroutine c in waiting)
            {
                if (!c.finished) c.Run();
            }
            coroutines.RemoveAll(c => c.finished);

            for (int i = later.Count - 1; i >= 0; i--)
            {
                if (later[i].Value <= Time.time)
                {
                    Object o = later[i].Key;
                    later.RemoveAt(i);
                    Doom(o);
                }
            }
            while (doomed.Count > 0)
            {
                Object[] batch = doomed.ToArray();
                doomed.Clear();
                foreach (Object o in batch) Kill(o);
            }
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);

            Input.EndFrame();
        }

        /// <summary>
        /// Empties the world: every object gets OnDisable and OnDestroy (errors in them are
        /// swallowed) and goes; coroutines, pending destroys, time, quit state, input and the
        /// log subscribers are cleared.
        /// </summary>
        public static void Reset()
        {
            DestroyAll(true);
            objects.Clear();
            behaviours.Clear();
            toStart.Clear();
            foreach (Coroutine c in coroutines) c.Stop();
            coroutines.Clear();
            later.Clear();
            doomed.Clear();
            Time.Reset();
            QuitRequested = false;
            ExitCode = 0;
            Input.Reset();
            Application.ClearLogSubscribers();
        }

        /// <summary>The game's assembly (where the scene is built), once Run has started.</summary>
        internal static Assembly GameAssembly { get; private set; }

        internal static void Quit(int code)
        {
            if (QuitRequested) return;
            QuitRequested = true;
            ExitCode = code;
        }

        internal static void Register(GameObject go)
        {
            objects.Add(go);
        }

        internal static void Added(MonoBehaviour m)
        {
            behaviours.Add(m);
            toStart.Add(m);
        }

        /// <summary>Live objects of type T (GameObjects, or components on them) whose GameObject is active.</summary>
        internal static IEnumerable<T> Find<T>() where T : Object
        {
            bool wantObjects = typeof(T).IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (wantObjects)
                {
                    yield return (T)(Object)go;
                    continue;
                }
                foreach (Component c in go.components.ToArray())
                {
                    if (c is T found && !c.destroyed) yield return found;
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Run();
            return c;
        }

        internal static void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines)
            {
                if (c.owner == (object)owner) c.Stop();
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            if (t > 0f) later.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
            else Doom(obj);
        }

        private static void Doom(Object obj)
        {
            if (obj.destroyed || obj.destroyPending) return;
            obj.destroyPending = true;
            doomed.Add(obj);
        }

        /// <summary>Destroys now: OnDisable then OnDestroy on every component (children too), then marks them gone.</summary>
        private static void Kill(Object obj)
        {
            if (obj.destroyed) return;
            List<Component> parts = new List<Component>();
            GameObject go = obj as GameObject;
            if (go != null) Gather(go, parts);
            else if (obj is Component single) parts.Add(single);
            Farewell(parts, false);
            foreach (Component c in parts) c.destroyed = true;
            if (go != null)
            {
                go.transform.parent?.children.Remove(go.transform);
                MarkGone(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        private static void Gather(GameObject go, List<Component> parts)
        {
            parts.AddRange(go.components);
            foreach (Transform child in go.transform.children) Gather(child.gameObject, parts);
        }

        private static void MarkGone(GameObject go)
        {
            go.destroyed = true;
            foreach (Transform child in go.transform.children) MarkGone(child.gameObject);
        }

        private static void Farewell(List<Component> parts, bool quiet)
        {
            foreach (Component c in parts)
            {
                if (c is Behaviour b && b.awake && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) Messages.Call(b, "OnDisable", null, quiet);
            }
            foreach (Component c in parts)
            {
                if (c is Behaviour b && b.awake && !c.destroyed) Messages.Call(b, "OnDestroy", null, quiet);
            }
        }

        /// <summary>Destroys every object at once; objects made meanwhile go in the next round.</summary>
        private static void DestroyAll(bool quiet)
        {
            for (int round = 0; round < 8 && objects.Count > 0; round++)
            {
                GameObject[] all = objects.ToArray();
                objects.Clear();
                List<Component> parts = new List<Component>();
                foreach (GameObject go in all)
                {
                    if (!go.destroyed) parts.AddRange(go.components);
                }
                Farewell(parts, quiet);
                foreach (Component c in parts) c.destroyed = true;
                foreach (GameObject go in all) go.destroyed = true;
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        private static void Guard(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return Array.FindAll(e.Types, t => t != null);
            }
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the before-scene or after-scene kind.</summary>
        private static void RunInitializers(List<Assembly> assemblies, bool beforeScene)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in TypesOf(assembly))
                {
                    if (type.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || m.GetParameters().Length != 0) continue;
                        // Every load type other than AfterSceneLoad runs in this one before-scene
                        // pass, in the order the assemblies, types and methods are listed; Unity
                        // instead runs SubsystemRegistration, AfterAssembliesLoaded,
                        // BeforeSplashScreen and BeforeSceneLoad as separate stages, in that
                        // order, before the scene loads.
                        if ((a.loadType != RuntimeInitializeLoadType.AfterSceneLoad) != beforeScene) continue;
                        Invoke(m);
                    }
                }
            }
        }

        /// <summary>Calls the static method named "Class.Method" (-executeMethod); quits with 1 when there is none.</summary>
        private static void Execute(List<Assembly> assemblies, string qualified)
        {
            int dot = qualified.LastIndexOf('.');
            if (dot > 0)
            {
                string typeName = qualified.Substring(0, dot);
                string methodName = qualified.Substring(dot + 1);
                foreach (Assembly assembly in assemblies)
                {
                    Type type = assembly.GetType(typeName);
                    MethodInfo m = type?.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        Invoke(m);
                        return;
                    }
                }
            }
            Debug.LogError("executeMethod class or method '" + qualified + "' could not be found.");
            Quit(1);
        }

        private static void Invoke(MethodInfo m)
        {
            try
            {
                m.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    /// <summary>Finds and calls message methods (Awake, Update, OnTriggerStay, ...) by name, private or inherited.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.ContainsGenericParameters)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null) break;
            }
            cache[(type, name)] = found;
            return found;
        }

        /// <summary>Calls the message on one component; an exception is logged (or swallowed when quiet). Returns its result.</summary>
        internal static object Call(Component target, string name, object arg = null, bool quiet = false)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                if (!quiet) Debug.LogException(e.InnerException ?? e);
            }
            catch (ArgumentException e)
            {
                if (!quiet) Debug.LogException(e);
            }
            return null;
        }

        /// <summary>Calls the message on every enabled MonoBehaviour of the object.</summary>
        public static void Send(GameObject go, string method, object arg)
        {
            if (go == null) return;
            foreach (Component c in go.components.ToArray())
            {
                // Disabled MonoBehaviours get nothing here, unlike Unity, which also delivers
                // SendMessage calls and trigger messages such as OnTriggerEnter to disabled
                // scripts.
                if (c is MonoBehaviour m && m.enabled && !m.destroyed) Call(m, method, arg);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The game imports this namespace but uses nothing in it: there is one scene, built by the game's start.</summary>
    public static class SceneManager
    {
    }
}
