// Stand-in of Unity's rendering side as far as the game touches it: Camera, Renderer, Material,
// Shader, AudioSource, TextAsset and Resources. Nothing is drawn; properties hold their values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public Rect rect = new Rect(0, 0, 1, 1);
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float aspect => Screen.width * this.rect.width / (Screen.height * this.rect.height);

        /// <summary>Projects through the camera, which looks along its local +z; z is the depth in front of it.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(this.transform.rotation) * (position - this.transform.position);
            float h = this.orthographic ? this.orthographicSize : p.z * (float)Math.Tan(this.fieldOfView * Math.PI / 360.0);
            return new Vector3(p.x / (h * this.aspect) * 0.5f + 0.5f, p.y / h * 0.5f + 0.5f, p.z);
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private Material m_Material;
        private bool instanced;
        public bool enabled = true;

        public Material sharedMaterial { get => this.m_Material; set { this.m_Material = value; this.instanced = false; } }

        /// <summary>The renderer's own copy of its material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                // The copy keeps the shared material's name, while Unity appends " (Instance)" to
                // the name of the copy it makes.
                if (!this.instanced && this.m_Material != null) this.m_Material = new Material(this.m_Material);
                this.instanced = true;
                return this.m_Material;
            }
            set => this.sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public SpriteRenderer() { this.sharedMaterial = new Material((Shader)null) { name = "Sprites-Default" }; }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");

        private Material() { }
        public Material(Shader shader) { this.shader = shader; this.name = shader?.name ?? ""; }
        public Material(Material source) : this(source.shader) { this.name = source.name; foreach (var kv in source.values) this.values[kv.Key] = kv.Value; }

        public Shader shader { get; set; }
        public Texture mainTexture { get => this.GetTexture(MainTex); set => this.SetTexture(MainTex, value); }

        private T Get<T>(int id) => this.values.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => this.values[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => this.Get<float>(Shader.PropertyToID(name));
        public void SetVector(string name, Vector4 value) => this.values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => this.Get<Vector4>(Shader.PropertyToID(name));
        public void SetTexture(int id, Texture value) => this.values[id] = value;
        public Texture GetTexture(int id) => this.Get<Texture>(id);
        /// <summary>
        /// This is true only for properties already set on this material, where Unity asks the
        /// shader, so a property the shader has but nobody set reads false here.
        /// </summary>
        public bool HasProperty(string name) => this.values.ContainsKey(Shader.PropertyToID(name));
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Once set, isPlaying stays true, as nothing here ever stops playback, while in Unity it
        /// turns false again when the clip finishes.
        /// </summary>
        public void Play() => this.isPlaying = true;
    }

    public class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; private set; } = "";
    }

    public static class Resources
    {
        /// <summary>The game ships no Resources folder, so nothing is found.</summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
