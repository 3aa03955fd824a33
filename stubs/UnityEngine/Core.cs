// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour and
// MonoBehaviour, with Unity's null rules, destruction at the end of the frame and the lifecycle
// messages found by reflection. It draws nothing; UnityPlayer (Player.cs) runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }

    /// <summary>Base of everything the engine owns; compares equal to null once destroyed.</summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        internal bool destroyed;
        private string objectName = string.Empty;

        public virtual string name { get { return objectName; } set { objectName = value ?? string.Empty; } }
        public HideFlags hideFlags { get; set; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return instanceId; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }

        private static bool IsAlive(Object o) { return (object)o != null && !o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return IsAlive(o); }

        /// <summary>Marks the object for destruction at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            // The delay t is ignored here, so the object is always queued for the end of the
            // current frame; Unity waits t seconds before destroying it.
            if (!IsAlive(obj)) return;
            UnityPlayer.QueueDestroy(obj);
        }


        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        internal virtual void OnDestroyed() { destroyed = true; }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original, null); }

        /// <summary>Copies a GameObject's hierarchy with its components; references inside the copy point at the copy.</summary>
        public static Object Instantiate(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Only GameObjects and components can be copied here, and anything else throws;
            // Unity's Instantiate also copies other objects such as ScriptableObjects.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneHierarchy(source, parent, map);
            foreach (var pair in map)
            {
                if (pair.Value is MonoBehaviour mb) RemapFields(mb, map);
            }
            copy.name = source.name + "(Clone)";
            copy.ActivateTree();
            return original is Component c ? map[c] : copy;
        }

        private static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.SuspendActivation = true;
            map[source] = go;
            map[source.transform] = go.transform;
            go.SetActiveSilently(source.activeSelf);
            go.layer = source.layer;
            go.tag = source.tag;
            go.transform.CopyLocalFrom(source.transform);
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (Component comp in source.Components)
            {
                if (comp is Transform) continue;
                Component clone = comp.CloneFor(go);
                map[comp] = clone;
            }
            foreach (Transform child in source.transform) CloneHierarchy(child.gameObject, go.transform, map);
            return go;
        }

        private static void RemapFields(object target, Dictionary<Object, Object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.GetValue(target) is Object value && map.TryGetValue(value, out Object mapped)) f.SetValue(target, mapped);
                }
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return FindObjectsByType<T>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sort); }

        /// <summary>Loaded scene objects of a type; inactive ones only when asked for.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            // The sort argument is ignored here, so results come in the order LiveObjects yields
            // them even when InstanceID is asked for; Unity sorts them by instance ID in that
            // case.
            var found = new List<T>();
            foreach (GameObject go in UnityPlayer.LiveObjects())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T asGo) found.Add(asGo);
                foreach (Component c in go.Components)
                {
                    if (c is T t && (inactive == FindObjectsInactive.Include || !(c is Behaviour b) || b.enabled)) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    /// <summary>A named node of a scene, holding a Transform and other components.</summary>
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;
        internal bool SuspendActivation;
        internal Scene sceneValue;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneValue = SceneManager.GetActiveScene();
            bool rect = components != null && components.Contains(typeof(RectTransform));
            Transform t = rect ? new RectTransform() : new Transform();
            t.Attach(this);
            this.components.Add(t);
            transform = t;
            UnityPlayer.Register(this);
            if (components != null)
            {
                foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
            }
        }

        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when a tag is set that is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy { get { return !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public Scene scene { get { return transform.root.gameObject.sceneValue; } }
        internal IReadOnlyList<Component> Components { get { return components; } }

        internal void MoveToScene(Scene s) { sceneValue = s; }
        internal void SetActiveSilently(bool value) { activeSelfValue = value; }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            ActivateTree();
        }

        public bool CompareTag(string t) { return tag == t; }

        /// <summary>Brings every behaviour below this object to the state its activity asks for (Awake, OnEnable, OnDisable).</summary>
        internal void ActivateTree()
        {
            SuspendActivation = false;
            foreach (Component c in components.ToArray()) (c as Behaviour)?.SyncState();
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.ActivateTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rect = new RectTransform();
                rect.Attach(this);
                rect.TakeOver(transform);
                components[0] = rect;
                transform = rect;
                return rect;
            }
            // RequireComponent and DisallowMultipleComponent are not consulted here, so required
            // components are not added and a second copy is not refused, as Unity does at runtime.
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (!SuspendActivation) (c as Behaviour)?.SyncState();
            return c;
        }

        internal void RemoveComponent(Component c) { components.Remove(c); }

        internal void AddExisting(Component c)
        {
            components.Add(c);
            (c as Behaviour)?.ResetLifecycle();
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c)); }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed).OfType<T>().ToArray(); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>An active object by name, or by a path of names from a root.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains('/'))
            {
                string trimmed = name.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string rootName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                foreach (GameObject root in UnityPlayer.LiveObjects().Where(g => g.transform.parent == null && g.name == rootName && g.activeInHierarchy))
                {
                    Transform found = slash < 0 ? root.transform : root.transform.Find(trimmed.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return UnityPlayer.LiveObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Component c in components) c.destroyed = true;
        }
    }

    /// <summary>Anything attached to a GameObject.</summary>
    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) { owner = go; }
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner?.transform; } }
        public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        public bool CompareTag(string t) { return owner.CompareTag(t); }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }

        /// <summary>A shallow copy bound to another object, for Instantiate.</summary>
        internal virtual Component CloneFor(GameObject go)
        {
            // MemberwiseClone copies every field shallowly, so lists and arrays are shared between
            // original and copy, and non-serialized fields keep their values. Unity serializes the
            // original instead: the copy gets its own collections and non-serialized fields start
            // at their defaults.
            var copy = (Component)MemberwiseClone();
            copy.Attach(go);
            go.AddExisting(copy);
            return copy;
        }
    }

    /// <summary>A component that can be switched on and off; its messages follow that state.</summary>
    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awoken;
        internal bool enabledState;
        internal bool started;

        public bool enabled
        {
            get { return enabledValue; }
            set { if (enabledValue == value) return; enabledValue = value; SyncState(); }
        }

        public bool isActiveAndEnabled { get { return !destroyed && enabledState; } }

        internal void ResetLifecycle()
        {
            awoken = false; enabledState = false; started = false;
            if (this is MonoBehaviour mb) mb.Routines = new List<Coroutine>();
        }

        internal void SyncState()
        {
            if (destroyed || gameObject == null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                UnityPlayer.Send(this, "Awake");
                if (destroyed) return;
            }
            bool want = active && enabledValue;
            if (want && !enabledState)
            {
                enabledState = true;
                UnityPlayer.Track(this);
                UnityPlayer.Send(this, "OnEnable");
            }
            else if (!want && enabledState)
            {
                enabledState = false;
                UnityPlayer.Send(this, "OnDisable");
            }
            if (!active && this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    /// <summary>The base of the game's scripts: coroutines and the lifecycle messages.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> Routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy) throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            var c = new Coroutine(this, routine);
            Routines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            Routines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in Routines.Where(r => r.Root == routine).ToArray()) StopCoroutine(c);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Routines.ToArray()) c.Stop();
            Routines.Clear();
        }

        /// <summary>
        /// Invoke runs as a coroutine here, so StopAllCoroutines cancels it; in Unity invokes are
        /// separate from coroutines and only CancelInvoke stops them.
        /// </summary>
        public void Invoke(string methodName, float time) { StartCoroutine(InvokeLater(methodName, time)); }

        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            UnityPlayer.Send(this, methodName);
        }

    }

    /// <summary>Data assets; created with CreateInstance or loaded from Resources.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            UnityPlayer.Send(so, "Awake");
            UnityPlayer.Send(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public RequireComponent(Type type) { } public RequireComponent(Type a, Type b) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }

    /// <summary>Kept: the player loop runs behaviours in this order, lowest first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    /// <summary>Static methods the player runs once at start-up (see UnityPlayer).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}
