// Stand-in for the Unity player: the frame loop (Start, Update, coroutines, LateUpdate, destruction
// at the end of the frame), Time, coroutines and their yield instructions, and the start-up hooks.
// The console start and the tests drive it; nothing here draws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Runs frames for the objects that exist; the host and the tests call Step or Run.</summary>
    public static class UnityPlayer
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static bool initializedOnLoad;

        /// <summary>Builds the named scene's objects; returns false for a scene the program does not have.</summary>
        public static Func<string, bool> SceneBuilder { get; set; }

        internal static void Register(GameObject go) { objects.Add(go); }
        internal static IEnumerable<GameObject> LiveObjects() { return objects.Where(o => !o.destroyed).ToArray(); }
        internal static void Track(Behaviour b) { if (!behaviours.Contains(b)) behaviours.Add(b); }

        /// <summary>Calls a message (Awake, Update, OnMouseDown…) on a script, private ones too, as Unity does.</summary>
        internal static object Send(object target, string message, params object[] args)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return null;
            try
            {
                object result = m.Invoke(target, m.GetParameters().Length == args.Length ? args : null);
                if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            // Only scripts get messages: a built-in component's method of that name (Animator.Update) is none.
            bool builtIn = type.Assembly == typeof(Behaviour).Assembly && !typeof(MonoBehaviour).IsAssignableFrom(type);
            for (Type t = builtIn ? null : type; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == message && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length).FirstOrDefault();
            }
            messages[(type, message)] = found;
            return found;
        }

        internal static void QueueDestroy(Object obj) { if (!destroyQueue.Contains(obj)) destroyQueue.Add(obj); }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToArray())
                {
                    if (!(c is Behaviour b)) continue;
                    if (b.enabledState) { b.enabledState = false; Send(b, "OnDisable"); }
                    (b as MonoBehaviour)?.StopAllCoroutines();
                }
                foreach (Component c in go.Components.ToArray()) if (c is Behaviour b && b.awoken) Send(b, "OnDestroy");
                go.transform.Detach();
                go.OnDestroyed();
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is Behaviour b)
                {
                    if (b.enabledState) { b.enabledState = false; Send(b, "OnDisable"); }
                    (b as MonoBehaviour)?.StopAllCoroutines();
                    if (b.awoken) Send(b, "OnDestroy");
                }
                c.gameObject?.RemoveComponent(c);
                c.OnDestroyed();
            }
            else
            {
                obj.OnDestroyed();
            }
        }

        /// <summary>Seconds of game time since the player started; the clock that every Time value reads.</summary>
        public static double Clock { get; private set; }

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float deltaSeconds = 1f / 60f)
        {
            Clock += deltaSeconds;
            Time.Advance(deltaSeconds, Clock);
            Input.BeginFrame();
            foreach (Behaviour b in Ordered())
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            EventSystems.EventSystem.ProcessPointer();
            foreach (Behaviour b in Ordered()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            foreach (MonoBehaviour mb in Ordered().OfType<MonoBehaviour>().ToArray())
            {
                foreach (Coroutine c in mb.Routines.ToArray())
                {
                    if (c.Finished) { mb.Routines.Remove(c); continue; }
                    if (c.Ready()) c.Advance();
                    if (c.Finished) mb.Routines.Remove(c);
                }
            }
            // Step never sends FixedUpdate or OnGUI, so scripts that act in those messages never
            // run here. Unity's player calls both every frame.
            foreach (Behaviour b in Ordered()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            EndFrame();
        }

        private static IEnumerable<Behaviour> Ordered()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToArray();
        }

        private static void EndFrame()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            SceneManager.ProcessPendingLoad();
        }

        internal static void DestroyScene(Scene scene)
        {
            foreach (GameObject go in objects.Where(o => !o.destroyed && o.transform.parent == null && o.sceneValue == scene).ToArray()) DestroyNow(go);
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] hooks of the loaded assemblies, once per start.</summary>
        internal static void RunInitializeOnLoad(bool before)
        {
            if (!before && initializedOnLoad) return;
            if (!before) initializedOnLoad = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || !asm.GetReferencedAssemblies().Any(a => a.Name == "UnityEngine")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr == null || m.GetParameters().Length != 0) continue;
                        bool isBefore = attr.loadType != RuntimeInitializeLoadType.AfterSceneLoad;
                        if (isBefore != before) continue;
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    }
                }
            }
        }

        /// <summary>Ends every object and forgets all state, as a fresh start of the player (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(o => !o.destroyed && o.transform.parent == null).ToArray()) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            destroyQueue.Clear();
            initializedOnLoad = false;
            SceneManager.ResetScenes();
            PlayerPrefs.DeleteAll();
            Input.ResetState();
            EventSystems.EventSystem.ResetPointer();
            Clock = 0;
            Time.Advance(0, 0);
        }
    }

    /// <summary>Reads the player's clock; real time and game time are the same clock here.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta, double clock)
        {
            frameCount = clock == 0 ? 0 : frameCount + 1;
            unscaledDeltaTime = delta;
            deltaTime = delta * timeScale;
            unscaledTime = (float)clock;
            // realtimeSinceStartup and unscaledTime read the stepped game clock here, so they
            // advance only when Step runs. In Unity, they follow the wall clock from start-up.
            realtimeSinceStartup = (float)clock;
            time = clock == 0 ? 0 : time + deltaTime;
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }


    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float seconds) { waitTime = seconds; until = Time.realtimeSinceStartup + seconds; }
        public float waitTime { get; set; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return predicate(); } }
    }

    /// <summary>An operation a coroutine can wait for (scene loads, web requests).</summary>
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
        /// <summary>
        /// Progress here is only 0 or 1, depending on isDone. Unity reports values in between while
        /// the operation runs.
        /// </summary>
        public float progress { get { return isDone ? 1f : 0f; } }
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    /// <summary>A running coroutine: a stack of iterators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour owner;
        private object waitingOn;
        private double waitUntil;
        private int resumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Root = routine;
            stack.Push(routine);
        }

        internal IEnumerator Root { get; }
        internal bool Finished { get; private set; }

        internal void Stop() { Finished = true; stack.Clear(); }

        /// <summary>Whether what the routine waits for is over, so it may run this frame.</summary>
        internal bool Ready()
        {
            if (Time.frameCount < resumeFrame) return false;
            switch (waitingOn)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= waitUntil - 1e-6;
                case Coroutine c: return c.Finished;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                default: return true;
            }
        }

        /// <summary>Runs the routine up to its next yield; a nested routine runs at once, as in Unity.</summary>
        internal void Advance()
        {
            waitingOn = null;
            while (!Finished && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finished = true; stack.Clear(); return; }
                if (Finished) return;
                if (!more) { stack.Pop(); continue; }
                object yielded = top.Current;
                if (yielded is IEnumerator nested && !(yielded is CustomYieldInstruction)) { stack.Push(nested); continue; }
                if (yielded is CustomYieldInstruction custom && !custom.keepWaiting) continue;
                waitingOn = yielded;
                resumeFrame = Time.frameCount + 1;
                if (yielded is WaitForSeconds w) waitUntil = Time.time + w.Seconds;
                return;
            }
            Finished = true;
            owner?.Routines.Remove(this);
        }
    }
}
