// Stand-in for UnityEngine's materials, shaders, meshes and renderers (the engine can't be had here): data only, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Shader.Find creates and caches a shader for any name, where Unity gives null for unknown
    /// names; materials hold only textures.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            lock (known)
            {
                if (!known.TryGetValue(name, out Shader s) || !s) known[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        // Texture slots by property name; a property exists once the material holds it.
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = new Dictionary<string, Texture>(source.textures);
        }

        /// <summary>
        /// Only textures set here count; Unity asks the shader.
        /// </summary>
        public bool HasProperty(string name) => textures.ContainsKey(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LODGroup : Component { }
}
