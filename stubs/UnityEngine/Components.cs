// Stand-in for UnityEngine's built-in components and assets the mods touch: renderers, materials,
// shaders, textures, lights, particle systems, colliders, rigidbodies, audio sources and meshes.
// Not Unity: they hold the values set on them and do no drawing, physics or sound.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LightType { Spot, Directional, Point }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>Every shader name is taken as built into the player.</summary>
        public static Shader Find(string name)
        {
            // An unknown name creates and caches a new shader, so this never returns null. Unity
            // returns null when no shader of that name is found.
            if (!s_shaders.TryGetValue(name, out Shader s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "UnityWhite" };
    }

    public class Sprite : Object { }
    public class Mesh : Object { }

    /// <summary>HasProperty is true for the properties a material holds: those set on it or on the
    /// material it was copied from.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private readonly Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var c in source.m_colors) m_colors[c.Key] = c.Value;
            foreach (var t in source.m_textures) m_textures[t.Key] = t.Value;
            foreach (var t in source.m_scales) m_scales[t.Key] = t.Value;
            m_keywords.UnionWith(source.m_keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// A property that only the shader declares gives false here until it is set. Unity answers
        /// from the shader instead. Texture scales and keywords are not counted.
        /// </summary>
        public bool HasProperty(string property) => m_colors.ContainsKey(property) || m_textures.ContainsKey(property);
        public void SetColor(string property, Color value) => m_colors[property] = value;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color c) ? c : default;
        public void SetTexture(string property, Texture value) => m_textures[property] = value;
        public Texture GetTexture(string property) => m_textures.TryGetValue(property, out Texture t) ? t : null;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public void SetTextureScale(string property, Vector2 scale) => m_scales[property] = scale;
        public Vector2 GetTextureScale(string property) => m_scales.TryGetValue(property, out Vector2 s) ? s : new Vector2(1f, 1f);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        private bool m_instanced;
        public bool forceRenderingOff;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { m_Materials = new[] { value }; m_instanced = false; }
        }
        /// <summary>The first read gives this renderer its own copies, and each read hands back a
        /// new array of them.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_instanced) { m_Materials = Array.ConvertAll(m_Materials, m => m != null ? new Material(m) : null); m_instanced = true; }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = (Material[])value.Clone(); m_instanced = true; }
        }
        public Material material
        {
            get { Material[] m = materials; return m.Length > 0 ? m[0] : null; }
            set { m_Materials = new[] { value }; m_instanced = true; }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public float startWidth, endWidth;
        public bool useWorldSpace = true;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10f;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public class ParticleSystem : Component
    {
        public Color m_startColor = Color.white;
        public float m_rateOverTimeMultiplier = 1f;

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        /// <summary>Like Unity's modules, these write through to their particle system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            public MinMaxGradient startColor { get => new MinMaxGradient(m_system.m_startColor); set => m_system.m_startColor = value.color; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            public float rateOverTimeMultiplier { get => m_system.m_rateOverTimeMultiplier; set => m_system.m_rateOverTimeMultiplier = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
            public bool enabled { get => m_system.m_colorOverLifetime; set => m_system.m_colorOverLifetime = value; }
        }

        public bool m_colorOverLifetime;
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        /// <summary>Nothing is emitted here, so there is nothing to stop.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class CapsuleCollider : Collider { public float radius = 0.5f; public float height = 2f; public Vector3 center; }
    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float linearDamping;
        public Vector3 linearVelocity;
        public bool useGravity = true;
        public bool isKinematic;
        public RigidbodyConstraints constraints;

        /// <summary>Only a velocity change moves the body here; there is no physics step.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            // An impulse is divided by mass, as in Unity. Force and Acceleration, which Unity
            // applies over the next physics step, leave the velocity unchanged here.
            if (mode == ForceMode.VelocityChange) linearVelocity += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / mass;
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public float spatialBlend;
        public float maxDistance = 500f;
        /// <summary>Nothing sounds here, so there is nothing to stop.</summary>
        public void Stop() { }
    }
}
