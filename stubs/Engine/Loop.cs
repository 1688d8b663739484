/*
 * Stand-in for the game engine's player loop: Awake and OnEnable when a component is added, Start
 * before a component's first Update, FixedUpdate, Update, coroutines, LateUpdate and OnGUI every
 * frame, destroys at the end of the frame, scene loads and quitting. EngineLoop does the work;
 * StandIn.Engine is the driver that the start and the tests use (nothing in src/ calls it).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new();
        static readonly HashSet<Behaviour> awoken = new(), started = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object obj, float at)> pendingDestroys = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static float fixedAccumulator;

        // Raised at the start of every frame, before any script runs (the network stand-in
        // delivers its events here).
        internal static event Action FrameStarted;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Call(object target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (c is Behaviour b && c.gameObject.activeInHierarchy) Wake(b);
        }

        static void Wake(Behaviour b)
        {
            if (awoken.Add(b)) Call(b, "Awake");
            if (b.enabled) Call(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var t in go.transform.SelfAndDescendants())
            {
                if (t != go.transform && !t.gameObject.activeSelf) continue;
                foreach (var b in t.gameObject.GetComponents<Behaviour>())
                {
                    if (active) Wake(b);
                    else if (b.enabled) Call(b, "OnDisable");
                }
            }
        }

        static List<MonoBehaviour> Running() =>
            objects.Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => !b.destroyed && b.enabled).ToList();

        static void Each(string message)
        {
            foreach (var b in Running())
                if (b != null && b.isActiveAndEnabled) Call(b, message);
        }

        internal static void Frame(float dt)
        {
            FrameStarted?.Invoke();
            Time.Advance(dt);

            fixedAccumulator += dt * Time.timeScale;
            // FixedUpdate steps run here before any Start of this frame, so a behaviour added
            // since the last frame can get FixedUpdate before its Start. The engine calls Start
            // ahead of the first FixedUpdate. The step count also has no cap here, where the
            // engine's maximum delta time would limit it.
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Each("FixedUpdate");
            }

            foreach (var b in Running())
                if (b != null && b.isActiveAndEnabled && started.Add(b)) Call(b, "Start");
            Each("Update");
            StepCoroutines();
            Each("LateUpdate");
            // OnGUI gets one call per frame here, but the engine calls it once per GUI event,
            // which is several times a frame.
            Each("OnGUI");

            foreach (var (obj, at) in pendingDestroys.Where(p => p.at <= Time.time).ToList())
            {
                pendingDestroys.Remove((obj, at));
                DestroyNow(obj);
            }
            Input.EndFrame();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            // The routine starts even when its owner's object is inactive. The engine logs an
            // error in that case and starts nothing.
            Advance(co);
            return co;
        }

        // What each coroutine waits for, by kind.
        static readonly Dictionary<Coroutine, Func<bool>> waits = new();

        static void StepCoroutines()
        {
            foreach (var co in coroutines.ToList())
            {
                if (co.done || co.owner == null || !co.owner.gameObject.activeInHierarchy)
                {
                    coroutines.Remove(co);
                    waits.Remove(co);
                    co.done = true;
                    continue;
                }
                if (waits.TryGetValue(co, out var ready) && !ready()) continue;
                Advance(co);
            }
        }

        static void Advance(Coroutine co)
        {
            waits.Remove(co);
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; co.stack.Clear(); }
                if (!more) { co.stack.Pop(); continue; }

                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case WaitForSeconds w: { float at = Time.time + w.seconds; waits[co] = () => Time.time >= at; return; }
                    case WaitForSecondsRealtime w: { float at = Time.unscaledTime + w.seconds; waits[co] = () => Time.unscaledTime >= at; return; }
                    case Coroutine other: waits[co] = () => other.done; return;
                    default: { int frame = Time.frameCount; waits[co] = () => Time.frameCount > frame; return; }
                }
            }
            co.done = true;
            coroutines.Remove(co);
        }

        internal static void ScheduleDestroy(Object obj, float at) => pendingDestroys.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                go.destroyed = true;
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList()) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                objects.Remove(go);
                return;
            }
            // Destroying a Transform here destroys its whole GameObject, but the engine refuses to
            // destroy a Transform component and logs an error.
            if (obj is Transform t && !t.gameObject.destroyed) { DestroyNow(t.gameObject); return; }
            if (obj is Behaviour b)
            {
                if (b.gameObject.activeInHierarchy && b.enabled && awoken.Contains(b)) Call(b, "OnDisable");
                if (awoken.Remove(b)) Call(b, "OnDestroy");
                started.Remove(b);
            }
            if (obj is Component comp) comp.gameObject.components.Remove(comp);
            obj.destroyed = true;
        }

        internal static IEnumerable<T> LiveObjects<T>(bool includeInactive) where T : Object
        {
            var live = objects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy)).ToList();
            if (typeof(T) == typeof(GameObject)) return live.Cast<T>();
            return live.SelectMany(g => g.components.OfType<T>()).Where(c => c != null).ToList();
        }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is Component c)
            {
                var go = (GameObject)Clone(c.gameObject, parent);
                int index = c.gameObject.components.IndexOf(c);
                return go.components[index];
            }
            if (original is not GameObject source)
            {
                var copy = (Object)memberwiseClone.Invoke(original, null);
                copy.id = ++Object.nextId;
                return copy;
            }

            var map = new Dictionary<object, object>();
            var created = new List<GameObject>();
            GameObject CopyTree(GameObject from)
            {
                var to = from.transform is RectTransform ? new GameObject(from.name, typeof(RectTransform)) : new GameObject(from.name);
                to.SetActive(from.activeSelf);
                to.layer = from.layer;
                to.tag = from.tag;
                to.hideFlags = from.hideFlags;
                to.transform.localPosition = from.transform.localPosition;
                to.transform.localRotation = from.transform.localRotation;
                to.transform.localScale = from.transform.localScale;
                if (from.transform is RectTransform rf && to.transform is RectTransform rt)
                {
                    rt.anchorMin = rf.anchorMin; rt.anchorMax = rf.anchorMax; rt.pivot = rf.pivot; rt.sizeDelta = rf.sizeDelta;
                }
                map[from] = to;
                map[from.transform] = to.transform;
                created.Add(to);
                foreach (var comp in from.components)
                {
                    if (comp is Transform) continue;
                    // Every field is copied, serialized or not, and reference fields keep pointing
                    // at the original's objects until Remap relinks the ones found in the copied
                    // tree. The engine's Instantiate copies through serialization, so fields it
                    // does not serialize start at their defaults in the clone.
                    var copy = (Component)memberwiseClone.Invoke(comp, null);
                    copy.id = ++Object.nextId;
                    copy.Attach(to);
                    to.components.Add(copy);
                    map[comp] = copy;
                }
                foreach (var child in from.transform.children.ToList())
                    CopyTree(child.gameObject).transform.SetParent(to.transform, false);
                return to;
            }

            var root = CopyTree(source);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Value is Component copy && copy is not Transform) Remap(copy, map);

            root.transform.SetParent(parent, false);
            // Wakes the new components once everything is copied and relinked.
            foreach (var go in created)
                if (go.activeInHierarchy)
                    foreach (var b in go.components.OfType<Behaviour>().ToList()) Wake(b);
            return root;
        }

        static void Remap(object copy, Dictionary<object, object> map)
        {
            for (var t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(copy);
                    if (value == null) continue;
                    if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(copy, mapped);
                    else if (value is IList list && value is not string && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var fresh = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var item in list) fresh.Add(item != null && map.TryGetValue(item, out var m) ? m : item);
                        f.SetValue(copy, fresh);
                    }
                    // Sets and dictionaries are not copied by the engine: the clone gets its own.
                    else if (value is IEnumerable && f.FieldType.IsGenericType && f.FieldType.GetConstructor(Type.EmptyTypes) != null)
                        f.SetValue(copy, Activator.CreateInstance(f.FieldType));
                    else if (value is Array array && f.FieldType.IsArray)
                    {
                        var fresh = (Array)array.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                        {
                            var item = fresh.GetValue(i);
                            if (item != null && map.TryGetValue(item, out var m)) fresh.SetValue(m, i);
                        }
                        f.SetValue(copy, fresh);
                    }
                }
            }
        }

        internal static void LoadScene(string name)
        {
            // Objects are destroyed and the active scene changes inside this call, but the
            // engine's SceneManager.LoadScene completes the load in the following frame.
            foreach (var go in objects.Where(g => g.transform.parent == null && !g.persistent).ToList()) DestroyNow(go);
            SceneManager.SetActive(name);
        }

        internal static void Quit()
        {
            // Only the quitting event and OnApplicationQuit run here, and no object is disabled or
            // destroyed. The engine also sends OnDisable and OnDestroy when it quits.
            Application.RaiseQuitting();
            foreach (var b in objects.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                if (b != null) Call(b, "OnApplicationQuit");
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// The driver: plays the host's part for the start and the tests.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        public static void Frame(float dt = FrameTime) => EngineLoop.Frame(dt);
        public static void RunFrames(int count, float dt = FrameTime)
        {
            for (int i = 0; i < count; i++) EngineLoop.Frame(dt);
        }
        public static void RunSeconds(float seconds, float dt = FrameTime)
        {
            float end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end - dt * 0.01f) EngineLoop.Frame(dt);
        }

        public static void Press(KeyCode key) => Input.Press(key);
        public static void Release(KeyCode key) => Input.Release(key);

        public static void LoadScene(string name) => EngineLoop.LoadScene(name);
        public static void Quit() => EngineLoop.Quit();

        /// <summary>Puts an asset where Resources.Load finds it.</summary>
        public static void RegisterResource(string path, UnityEngine.Object asset) => Resources.Register(path, asset);
        /// <summary>The labels drawn with GUI.Label in the last frame: place, text and colour.</summary>
        public static IReadOnlyList<(Rect rect, string text, Color color)> Labels => GUI.labels;
    }
}
