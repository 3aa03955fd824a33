// Stand-in for Unity's scene management: one active scene at a time, built by the host's scene
// builder (engine scene files are not written), plus the DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A loaded scene, compared by handle.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal Scene(int handle, string name) { this.handle = handle; nameValue = name; }
        private readonly string nameValue;
        public int handle { get; }
        public string name { get { return nameValue ?? string.Empty; } }
        public bool IsValid() { return handle != 0; }

        public GameObject[] GetRootGameObjects()
        {
            Scene self = this;
            return UnityPlayer.LiveObjects().Where(g => g.transform.parent == null && g.sceneValue == self).ToArray();
        }

        internal int RootIndex(GameObject go) { return Array.IndexOf(GetRootGameObjects(), go); }

        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public bool Equals(Scene other) { return handle == other.handle; }
        public override bool Equals(object o) { return o is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    /// <summary>Loads a scene by name: the old scene's objects end, then the builder makes the new one's.</summary>
    public static class SceneManager
    {
        private static int nextHandle = 2;
        private static Scene active;
        private static string pendingLoad;
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(1, "DontDestroyOnLoad");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return active; }

        /// <summary>As in Unity, the load completes at the end of the current frame; before any frame it completes at once.</summary>
        public static void LoadScene(string sceneName)
        {
            if (Time.frameCount == 0 && !active.IsValid()) { Load(sceneName); return; }
            pendingLoad = sceneName;
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode) { LoadScene(sceneName); }

        internal static void ProcessPendingLoad()
        {
            if (pendingLoad == null) return;
            string name = pendingLoad;
            pendingLoad = null;
            Load(name);
        }

        /// <summary>Loads a scene now (the host's first scene, or a load due at the end of a frame).</summary>
        public static void Load(string sceneName)
        {
            bool first = !active.IsValid();
            if (first) UnityPlayer.RunInitializeOnLoad(true);
            Scene old = active;
            if (old.IsValid())
            {
                UnityPlayer.DestroyScene(old);
                sceneUnloaded?.Invoke(old);
            }
            active = new Scene(nextHandle++, sceneName);
            if (UnityPlayer.SceneBuilder != null && !UnityPlayer.SceneBuilder(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            }
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, active);
            UnityPlayer.RunInitializeOnLoad(false);
        }

        internal static void ResetScenes()
        {
            active = default(Scene);
            pendingLoad = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
