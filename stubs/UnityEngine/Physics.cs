// Stand-in for Unity's colliders, ray casts and input. Colliders are boxes around their
// transforms; a ray from the camera hits the ones under the pointer. Input reports what the driver
// (the console start or a test) does: it points at a place, presses, releases, presses keys and types.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A 3D collider; its world bounds are its box scaled and moved by the transform.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        protected virtual Vector3 LocalCenter { get { return Vector3.zero; } }
        protected virtual Vector3 LocalSize { get { return Vector3.one; } }
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale, size = LocalSize;
                return new Bounds(transform.TransformPoint(LocalCenter), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 LocalCenter { get { return center; } }
        protected override Vector3 LocalSize { get { return size; } }
    }

    /// <summary>A 2D collider, lying in the plane of its transform's z.</summary>
    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        protected virtual Vector2 LocalSize { get { return Vector2.one; } }
        public Bounds bounds
        {
            get
            {
                Vector3 s = transform.lossyScale;
                Vector2 size = LocalSize;
                return new Bounds(transform.TransformPoint(offset), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), 0));
            }
        }
        public bool OverlapPoint(Vector2 point)
        {
            Bounds b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        protected override Vector2 LocalSize { get { return size; } }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform { get { return collider?.transform; } }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Transform transform { get { return collider?.transform; } }
        public Vector2 point { get; internal set; }
        public float distance { get; internal set; }
        public static implicit operator bool(RaycastHit2D hit) { return hit.collider != null; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Every active, enabled collider whose box the ray passes through, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!c.enabled || (c.isTrigger && !queriesHitTriggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.bounds.IntersectRay(ray, out float d) && d <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hit) { return Raycast(ray, out hit, Mathf.Infinity); }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask = DefaultRaycastLayers)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }
    }

    public static class Physics2D
    {
        /// <summary>Every active, enabled 2D collider under the ray, nearest along it first.</summary>
        public static RaycastHit2D[] GetRayIntersectionAll(Ray ray, float distance = Mathf.Infinity)
        {
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Object.FindObjectsByType<Collider2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!c.isActiveAndEnabled || Math.Abs(ray.direction.z) < 1e-6f) continue;
                float d = (c.transform.position.z - ray.origin.z) / ray.direction.z;
                if (d < 0 || d > distance) continue;
                Vector3 p = ray.GetPoint(d);
                if (c.OverlapPoint(p)) hits.Add(new RaycastHit2D { collider = c, distance = d, point = p });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static RaycastHit2D GetRayIntersection(Ray ray, float distance = Mathf.Infinity)
        {
            return GetRayIntersectionAll(ray, distance).FirstOrDefault();
        }

        public static Collider2D OverlapPoint(Vector2 point)
        {
            return Object.FindObjectsByType<Collider2D>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.OverlapPoint(point));
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// The mouse, keys and typed text, one frame at a time. The driver's calls are queued and each
    /// frame takes at most one press or release of a button, so a press and its release fall on
    /// different frames as they do for a player. There is no touch screen: touchCount stays 0.
    /// </summary>
    public static class Input
    {
        private static readonly Queue<Action> pending = new Queue<Action>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> releaseNext = new HashSet<KeyCode>();
        private static string typed = string.Empty;

        public static Vector3 mousePosition { get; private set; } = new Vector3(-1, -1, 0);
        public static int touchCount { get { return 0; } }
        public static string inputString { get { return typed; } }
        public static Touch GetTouch(int index) { throw new ArgumentException("Index out of bounds."); }

        /// <summary>True while the driver has placed the pointer on the screen.</summary>
        public static bool PointerPresent { get; private set; }

        public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return up.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButton(int button) { return held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }

        /// <summary>Driver: moves the pointer to a screen position.</summary>
        public static void MovePointer(Vector2 screen) { pending.Enqueue(() => { mousePosition = new Vector3(screen.x, screen.y, 0); PointerPresent = true; }); }
        /// <summary>Driver: presses a mouse button where the pointer is.</summary>
        public static void PressPointer(int button = 0) { pending.Enqueue(() => Press(KeyCode.Mouse0 + button)); }
        /// <summary>Driver: releases a mouse button.</summary>
        public static void ReleasePointer(int button = 0) { pending.Enqueue(() => Release(KeyCode.Mouse0 + button)); }
        /// <summary>Driver: presses a key for one frame.</summary>
        public static void PressKey(KeyCode key) { pending.Enqueue(() => { Press(key); releaseNext.Add(key); }); }
        /// <summary>Driver: types text; it shows in inputString on one frame.</summary>
        public static void TypeText(string text) { pending.Enqueue(() => { typed += text; }); }

        /// <summary>True while some driver input waits for a frame.</summary>
        public static bool HasPending { get { return pending.Count > 0; } }

        private static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        private static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }

        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            typed = string.Empty;
            foreach (KeyCode key in releaseNext.ToArray()) { if (!down.Contains(key)) { Release(key); releaseNext.Remove(key); } }
            // One button change per frame: stop after the first press or release.
            while (pending.Count > 0 && down.Count == 0 && up.Count == 0 && typed.Length == 0) pending.Dequeue()();
        }

        internal static void ResetState()
        {
            pending.Clear(); held.Clear(); down.Clear(); up.Clear(); releaseNext.Clear();
            typed = string.Empty;
            mousePosition = new Vector3(-1, -1, 0);
            PointerPresent = false;
        }
    }
}
