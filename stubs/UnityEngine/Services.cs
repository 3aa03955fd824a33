// Stand-in for Unity's small services: Debug (to the console), PlayerPrefs (in memory), Resources
// (files shipped under a Resources folder, copied beside the program), JsonUtility (handing on to
// Newtonsoft), Application, Screen, and UnityEvent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>Prints to the console.</summary>
    public static class Debug
    {
        /// <summary>When false, nothing is printed (the tests keep the console quiet).</summary>
        public static bool Echo { get; set; } = true;

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            if (!Echo) return;
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine("[" + type + "] " + text);
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        /// <summary>
        /// The context object is ignored here; Unity uses it to link the log entry to that object
        /// in the editor.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogException(Exception e) { Write(LogType.Exception, e); }
        public static void LogException(Exception e, Object context) { Write(LogType.Exception, e); }
    }

    /// <summary>Saved settings, kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static void SetString(string key, string value) { values[key] = value; }
        public static string GetString(string key) { return GetString(key, string.Empty); }
        public static string GetString(string key, string defaultValue) { return values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        public static void SetInt(string key, int value) { values[key] = value; }
        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue) { return values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        public static void SetFloat(string key, float value) { values[key] = value; }
        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue) { return values.TryGetValue(key, out object v) && v is float f ? f : defaultValue; }
        public static bool HasKey(string key) { return values.ContainsKey(key); }
        public static void DeleteKey(string key) { values.Remove(key); }
        public static void DeleteAll() { values.Clear(); }
        /// <summary>
        /// Nothing is written, so saved values end with the process; Unity's Save writes them to
        /// persistent storage.
        /// </summary>
        public static void Save() { }
    }

    public static class Application
    {
        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false outside play mode in the
        /// editor.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// Only logs the address; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) { Debug.Log("OpenURL " + url); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed defaults with public setters; Unity's width and height are read-only and report
        /// the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Loads what the project ships under a Resources folder, copied to "Resources" beside the program:
    /// a ScriptableObject from PATH.json (fields by name, Unity-object fields by resource path), an
    /// AudioClip from PATH.wav, other assets as blank placeholders when a file of that path exists.
    /// Anything else is null, as in Unity.
    /// </summary>
    public static class Resources
    {
        /// <summary>Folders searched in order; the folder beside the program comes first.</summary>
        public static readonly List<string> Roots = new List<string> { Path.Combine(AppContext.BaseDirectory, "Resources") };
        private static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }
        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static Object Load(string path, Type type)
        {
            string key = type.FullName + ":" + path;
            if (cache.TryGetValue(key, out Object cached) && cached) return cached;
            string file = Find(path);
            if (file == null) return null;
            Object result = null;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (typeof(ScriptableObject).IsAssignableFrom(type) && ext == ".json")
            {
                var so = ScriptableObject.CreateInstance(type);
                JsonConvert.PopulateObject(File.ReadAllText(file), so, JsonUtility.Settings);
                result = so;
            }
            else if (type.IsAssignableFrom(typeof(AudioClip)) && ext == ".wav")
            {
                result = AudioClip.FromWav(file);
            }
            else if (type.IsAssignableFrom(typeof(Texture2D)) && ext == ".png")
            {
                // The PNG is not decoded: the texture is a blank 2×2 whatever the file holds.
                result = new Texture2D(2, 2);
            }
            else if (!type.IsAbstract && typeof(Object).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type) && type != typeof(Object))
            {
                result = (Object)Activator.CreateInstance(type, true);
            }
            if (result != null)
            {
                result.name = Path.GetFileNameWithoutExtension(file);
                cache[key] = result;
            }
            return result;
        }

        private static string Find(string path)
        {
            foreach (string root in Roots)
            {
                string dir = Path.GetDirectoryName(Path.Combine(root, path));
                string stem = Path.GetFileName(path);
                if (!Directory.Exists(dir)) continue;
                string match = Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == stem);
                if (match != null) return match;
            }
            return null;
        }

        /// <summary>Every object of a type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None); }

    }

    /// <summary>Unity's JSON: public and [SerializeField] fields, no properties; hands on to Newtonsoft.</summary>
    public static class JsonUtility
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsResolver(),
            Culture = CultureInfo.InvariantCulture,
            Converters = { new ObjectReferenceConverter() },
        };

        /// <summary>
        /// Newtonsoft also accepts a top-level array or primitive as the target, which Unity's
        /// JsonUtility rejects.
        /// </summary>
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json, Settings); }
        public static object FromJson(string json, Type type) { return JsonConvert.DeserializeObject(json, type, Settings); }
        public static string ToJson(object obj) { return JsonConvert.SerializeObject(obj, Settings); }
        public static string ToJson(object obj, bool pretty) { return JsonConvert.SerializeObject(obj, pretty ? Formatting.Indented : Formatting.None, Settings); }

        private sealed class FieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    members.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsInitOnly && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null) && f.GetCustomAttribute<NonSerializedAttribute>() == null));
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }
        }

        /// <summary>An asset field is written as its resource path; a path with nothing behind it is null, as in Unity.</summary>
        private sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type t) { return typeof(Object).IsAssignableFrom(t) && !typeof(Component).IsAssignableFrom(t) && !typeof(ScriptableObject).IsAssignableFrom(t); }
            public override bool CanWrite { get { return false; } }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                return reader.TokenType == JsonToken.String && !string.IsNullOrEmpty((string)reader.Value) ? Resources.Load((string)reader.Value, type) : null;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    /// <summary>A list of listeners, run in order; removal compares delegates by value.</summary>
    public class UnityEventBase
    {
        internal readonly List<Delegate> Listeners = new List<Delegate>();
        public void RemoveAllListeners() { Listeners.Clear(); }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { Listeners.Add(call); }
        public void RemoveListener(UnityAction call) { Listeners.Remove(call); }
        public void Invoke() { foreach (UnityAction a in Listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { Listeners.Remove(call); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in Listeners.ToArray()) a(arg); }
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { Listeners.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { Listeners.Remove(call); }
        public void Invoke(T0 a0, T1 a1) { foreach (UnityAction<T0, T1> a in Listeners.ToArray()) a(a0, a1); }
    }
}
