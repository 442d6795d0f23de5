// Stand-in for the Unity engine's meshes, materials, textures, lights, cameras, physics raycasts,
// audio and immediate-mode GUI. Nothing is drawn or heard: values are kept so a host can read them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum AudioRolloffMode { Linear }
    public enum QueryTriggerInteraction { Ignore }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Bounds change only in RecalculateBounds in this stub, unlike Unity, which also
        /// recalculates them when triangles are assigned.
        /// </summary>
        public Bounds bounds { get; private set; }

        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the whole triangle list is replaced, unlike Unity,
        /// which sets the triangles of the given submesh only.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();

        // Each vertex gets the normalised sum of the normals of the faces that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                var face = Vector3.Cross(b - a, c - a);
                for (int k = 0; k < 3; k++) n[triangles[i + k]] += face;
            }
            normals = n.Select(v => v.magnitude > 0 ? v / v.magnitude : v).ToArray();
        }

        public void RecalculateBounds()
        {
            var b = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private bool ownMaterial;
        public Material sharedMaterial { get; set; }

        // The first read gives this renderer its own copy of the material.
        public Material material
        {
            get
            {
                // The copy keeps the source's name unchanged, unlike Unity, which appends "
                // (Instance)" to it.
                if (!ownMaterial && sharedMaterial != null) sharedMaterial = new Material(sharedMaterial);
                ownMaterial = true;
                return sharedMaterial;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public class Shader : Object
    {
        private static readonly Shader Standard = new Shader
        {
            name = "Standard",
            properties = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Mode" },
        };
        internal string[] properties;

        /// <summary>
        /// Only the name "Standard" is found and every other name gives null, unlike Unity, which
        /// finds any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name == Standard.name ? Standard : null;
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index];
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public bool HasProperty(string property) => shader.properties.Contains(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) ? (Color)v : default;
        public void SetFloat(string property, float value) => values[property] = value;
        public float GetFloat(string property) => values.TryGetValue(property, out var v) ? (float)v : 0f;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? (Texture)v : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);

        /// <summary>
        /// The format and mip-chain arguments are ignored in this stub, and no pixel data is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        // Takes the size from a PNG's IHDR header; anything else is refused.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class RenderTexture : Texture { }

    public class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; }
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");
        public static Camera[] allCameras => Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public class Collision
    {
        public Vector3 relativeVelocity { get; set; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        // Slab test against the world box of every active BoxCollider (rotation ignored).
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            foreach (var box in Resources.FindObjectsOfTypeAll<BoxCollider>().Where(b => b.gameObject.activeInHierarchy))
            {
                var c = box.transform.TransformPoint(box.center);
                float[] lo = { c.x - box.size.x / 2, c.y - box.size.y / 2, c.z - box.size.z / 2 };
                float[] hi = { c.x + box.size.x / 2, c.y + box.size.y / 2, c.z + box.size.z / 2 };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        if (o[i] < lo[i] || o[i] > hi[i]) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter <= exit && enter >= 0 && enter <= maxDistance) hits.Add(new RaycastHit { distance = enter, collider = box });
            }
            return hits.ToArray();
        }
    }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples => data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>
        /// The stream flag is ignored in this stub.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        // Stand-in only: the last one-shot, for a host to see.
        public AudioClip lastOneShot { get; private set; }
        public float lastOneShotVolume { get; private set; }

        /// <summary>
        /// Nothing plays, and isPlaying stays true until Stop, unlike Unity, where it turns false
        /// when a non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            lastOneShot = clip;
            lastOneShotVolume = volumeScale;
        }
    }

    public static class GUI
    {
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;

        // Stand-in only: the colour of the last texture drawn.
        public static Color lastDrawnColor { get; private set; }

        public static void DrawTexture(Rect position, Texture image) => lastDrawnColor = color;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, unlike Unity, which reports the real window or screen
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }
}
