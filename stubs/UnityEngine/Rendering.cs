// Stand-in for Unity's rendering, animation and audio types: sprites, textures, meshes, materials,
// renderers, text meshes, the camera, animations and audio. They keep what is set on them and draw
// or play nothing; AudioSource records what it plays, and the camera maps world to screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture that keeps its pixels in memory.</summary>
    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color[Math.Max(0, width * height)];
        }
        public TextureFormat format { get; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Both Apply overloads do nothing here. In Unity, Apply uploads the changed pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>A region of a texture drawn as a 2D image.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        /// <summary>Local bounds in world units, from the rect, pivot and pixels per unit.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 center = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0), new Vector3(size.x, size.y, 0));
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) { return Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false); }

        /// <summary>The pivot is given in 0..1 of the rect, and kept in pixels, as Unity does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit <= 0 ? 100f : pixelsPerUnit, border = border };
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Find returns a new shader for any name, even one that does not exist. Unity returns null
        /// when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; color = source?.color ?? Color.white; mainTexture = source?.mainTexture; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public float GetFloat(string name) { return properties.TryGetValue(name, out object v) && v is float f ? f : 0f; }
    }

    public class Mesh : Object
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertices.Count; } }
        public void MarkDynamic() { }
        public void Clear() { vertices.Clear(); }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        /// <summary>
        /// The UVs and the triangles are ignored here; only the vertices are kept. Unity stores all
        /// three on the mesh.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { }
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateBounds()
        {
            if (vertices.Count == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh ?? (sharedMesh = new Mesh()); } set { sharedMesh = value; } }
    }

    /// <summary>Anything drawn; bounds come from the transform, one unit square scaled.</summary>
    public class Renderer : Component
    {
        private Material shared;
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Material sharedMaterial { get { return shared; } set { shared = value; } }
        /// <summary>
        /// Reading material here gives back the shared material itself and makes a new one only
        /// when none is set. In Unity, reading material copies the shared material into an instance
        /// of this renderer's own.
        /// </summary>
        public Material material { get { return shared ?? (shared = new Material((Shader)null)); } set { shared = value; } }
        public virtual Bounds localBounds { get { return new Bounds(Vector3.zero, Vector3.one); } }
        public virtual Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Vector3 s = transform.lossyScale;
                // The box here is the local box moved to the transform's position and scaled by
                // lossyScale, without turning it. For example, a unit square turned 45 degrees
                // keeps a size of 1 here. Unity's bounds would grow to about 1.41 to hold the
                // turned shape.
                return new Bounds(transform.TransformPoint(local.center), new Vector3(Math.Abs(local.size.x * s.x), Math.Abs(local.size.y * s.y), Math.Abs(local.size.z * s.z)));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds { get { return GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? base.localBounds; } }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public override Bounds localBounds
        {
            get
            {
                if (drawMode != SpriteDrawMode.Simple) return new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0));
                return sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public float alphaCutoff { get; set; }
        public bool isCustomRangeActive { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }
    }

    public class Font : Object { }

    /// <summary>Legacy 3D text: keeps its text and style.</summary>
    public class TextMesh : Component
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
    }

    /// <summary>An orthographic camera looking down +z; world units map to screen pixels by its size.</summary>
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                Camera[] all = FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                return all.FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
            }
        }

        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public float aspect { get { return (float)Screen.width / Screen.height; } }

        /// <summary>
        /// The mapping uses only the orthographic size, the screen height and the camera's
        /// position. The orthographic flag and the rotation are ignored, so a camera set to
        /// perspective still maps as an orthographic one, unlike in Unity.
        /// </summary>
        private float PixelsPerUnit { get { return Screen.height / (2f * orthographicSize); } }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 p = world - transform.position;
            return new Vector3(p.x * PixelsPerUnit + Screen.width / 2f, p.y * PixelsPerUnit + Screen.height / 2f, p.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            Vector3 c = transform.position;
            return new Vector3((screen.x - Screen.width / 2f) / PixelsPerUnit + c.x, (screen.y - Screen.height / 2f) / PixelsPerUnit + c.y, c.z + screen.z);
        }

        public Ray ScreenPointToRay(Vector3 screen)
        {
            Vector3 origin = ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0));
            return new Ray(origin, Vector3.forward);
        }

    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
    }

    public sealed class AnimationState
    {
        public AnimationClip clip { get; internal set; }
        public string name { get; internal set; }
        public WrapMode wrapMode { get; set; }
        public float speed { get; set; } = 1f;
        public float time { get; set; }
        public float length { get { return clip?.length ?? 0f; } }
        public bool enabled { get; set; }
    }

    /// <summary>Legacy animation: keeps its clips and which one plays.</summary>
    public class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> states = new List<AnimationState>();
        private string playing;
        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// isPlaying stays true from Play until Stop, because no time passes for the clips. In
        /// Unity, a clip that does not loop stops playing at its end.
        /// </summary>
        public bool isPlaying { get { return playing != null; } }

        public void AddClip(AnimationClip c, string newName) { states.Add(new AnimationState { clip = c, name = newName }); if (clip == null) clip = c; }
        public AnimationClip GetClip(string clipName) { return states.FirstOrDefault(s => s.name == clipName)?.clip; }
        public AnimationState this[string stateName] { get { return states.FirstOrDefault(s => s.name == stateName); } }
        public IEnumerator GetEnumerator() { return states.ToArray().GetEnumerator(); }
        public bool Play() { playing = clip?.name ?? states.FirstOrDefault()?.name ?? string.Empty; return true; }
        public bool Play(string name) { if (this[name] == null) return false; playing = name; return true; }
        public void Stop() { playing = null; }
        public void Stop(string name) { if (playing == name) playing = null; }
        public bool IsPlaying(string name) { return playing == name; }
    }


    public class RuntimeAnimatorController : Object { }

    /// <summary>Animator: keeps the state it was told to play and its parameters.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public string PlayingState { get; private set; }
        public int PlayingStateHash { get; private set; }
        public void Play(string stateName) { Play(stateName, -1, 0f); }
        public void Play(string stateName, int layer) { Play(stateName, layer, 0f); }
        public void Play(string stateName, int layer, float normalizedTime) { PlayingState = stateName; PlayingStateHash = StringToHash(stateName); }
        public void Play(int stateNameHash, int layer, float normalizedTime) { PlayingStateHash = stateNameHash; }
        public void Rebind() { PlayingState = null; }
        /// <summary>
        /// This method does nothing here. Unity's Animator.Update evaluates the animator by the
        /// given time.
        /// </summary>
        public void Update(float deltaTime) { }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        /// <summary>
        /// This uses .NET's string hash, which gives different numbers from Unity's StringToHash.
        /// On .NET Core, it can also change from one run to the next.
        /// </summary>
        public static int StringToHash(string name) { return name == null ? 0 : name.GetHashCode(); }
    }

    /// <summary>A sound: a name and a length, read from a WAV file's header when loaded.</summary>
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int frequency { get; private set; } = 44100;
        public int channels { get; private set; } = 1;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
        }

        internal static AudioClip FromWav(string file)
        {
            using (var reader = new BinaryReader(File.OpenRead(file)))
            {
                reader.ReadBytes(22);
                int ch = reader.ReadInt16();
                int rate = reader.ReadInt32();
                reader.ReadBytes(6);
                int bits = reader.ReadInt16();
                reader.ReadBytes(4);
                int dataBytes = reader.ReadInt32();
                int frame = Math.Max(1, ch * bits / 8);
                return Create(Path.GetFileNameWithoutExtension(file), dataBytes / frame, ch, rate, false);
            }
        }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    /// <summary>Plays nothing; records what it was asked to play, and plays for the clip's length.</summary>
    public class AudioSource : Behaviour
    {
        private double playingUntil = double.NegativeInfinity;

        /// <summary>Every clip this source was asked to play, one-shots included, in order.</summary>
        public readonly List<AudioClip> Played = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public int priority { get; set; } = 128;
        public bool isPlaying { get { return loop && playingUntil > 0 || UnityPlayer.Clock < playingUntil; } }

        public void Play()
        {
            if (clip == null) return;
            Played.Add(clip);
            playingUntil = UnityPlayer.Clock + Math.Max(clip.length, 1e-3);
        }
        /// <summary>
        /// The delay is ignored here, and the clip starts at once. Unity waits the given delay
        /// before playing.
        /// </summary>
        public void Play(ulong delay) { Play(); }
        public void PlayOneShot(AudioClip c) { PlayOneShot(c, 1f); }
        /// <summary>
        /// A one-shot is only recorded here and does not make isPlaying true. In Unity, isPlaying
        /// is true while a one-shot sounds.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) Played.Add(c); }
        public void Stop() { playingUntil = double.NegativeInfinity; }
    }
}
