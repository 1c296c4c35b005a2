// Stand-in for Unity's rendering types: renderers report world bounds of their mesh, materials
// hold a shader and texture properties. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object { }

    public class Texture2D : Texture { }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        public Bounds bounds;
        public bool isReadable = true;
        public Vector3[] vertices = new Vector3[0];

        public void GetVertices(List<Vector3> result)
        {
            result.Clear();
            result.AddRange(vertices);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>The properties the shader declares.</summary>
        public string[] properties = new string[0];

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
                s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    [Serializable]
    public class TextureProperty
    {
        public string name;
        public Texture texture;
    }

    public class Material : Object
    {
        /// <summary>
        /// Only a shader and texture properties are held; the colors, floats and keywords a Unity
        /// material keeps have no storage here.
        /// </summary>
        public Shader shader;
        /// <summary>Texture properties set on the material.</summary>
        public List<TextureProperty> textures = new List<TextureProperty>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            textures = source.textures.Select(t => new TextureProperty { name = t.name, texture = t.texture }).ToList();
        }

        private TextureProperty Find(int id) => textures.FirstOrDefault(t => Shader.PropertyToID(t.name) == id);

        public bool HasProperty(int id) =>
            Find(id) != null || (shader != null && shader.properties.Any(p => Shader.PropertyToID(p) == id));

        public Texture GetTexture(int id) => Find(id)?.texture;

        public void SetTexture(int id, Texture value)
        {
            TextureProperty found = Find(id);
            if (found != null)
            {
                found.texture = value;
                return;
            }
            string name = shader?.properties.FirstOrDefault(p => Shader.PropertyToID(p) == id);
            if (name != null) textures.Add(new TextureProperty { name = name, texture = value });
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        public bool forceRenderingOff;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials { get => m_Materials; set => m_Materials = value ?? new Material[0]; }
        public Material sharedMaterial { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }; }

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null) return null;
                if (!m_instanced)
                {
                    m_Materials[0] = new Material(m_Materials[0]) { name = m_Materials[0].name + " (Instance)" };
                    m_instanced = true;
                }
                return m_Materials[0];
            }
            set { m_Materials = new[] { value }; m_instanced = true; }
        }

        private bool m_instanced;

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world box around the mesh's bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Bounds local = mesh.bounds;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;

        protected override Mesh BoundsMesh => sharedMesh;

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // Baking copies the shared mesh's bounds and vertices unchanged and ignores useScale;
            // Unity bakes the current skinned pose.
            if (sharedMesh == null) return;
            mesh.bounds = sharedMesh.bounds;
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// The bounds always come out as an empty box at the transform's position, where Unity's
        /// bounds cover the particles.
        /// </summary>
        protected override Mesh BoundsMesh => null;
    }

    public class ParticleSystem : Component { }
}
