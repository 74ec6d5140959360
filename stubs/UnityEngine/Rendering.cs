// Stand-in for the Unity engine (UnityEngine): renderers, meshes, materials, shaders, textures and lights as plain
// holders (setters store, getters return; nothing is drawn). A material keeps its properties in a table, seeded
// from its shader's declared properties, so HasProperty/GetColor answer from data. SystemInfo stands for the
// game's client, which has a graphics device (nothing is drawn here).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    /// <summary>
    /// The device type is fixed at Vulkan in this stub, unlike Unity, which reports the graphics
    /// API actually in use and gives Null when running without graphics, such as in batch mode or
    /// on a dedicated server.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>The game's client runs with a display (a dedicated server would answer Null).</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();

        /// <summary>The properties the shader declares, with their default values (Color, float or Texture).</summary>
        internal readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>();

        public int renderQueue { get; internal set; } = 2000;

        /// <summary>The shader of that name; the first request makes it (with the usual lit/particle properties).</summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            // Any non-null name gets a shader here, made on the first request with the same fixed
            // property set for every name, unlike Unity, where Shader.Find returns null for a name
            // it cannot find.
            if (!s_byName.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                shader.m_defaults["_Color"] = Color.white;
                shader.m_defaults["_TintColor"] = new Color(0.5f, 0.5f, 0.5f, 0.5f);
                shader.m_defaults["_EmissionColor"] = Color.black;
                shader.m_defaults["_MainTex"] = null;
                shader.m_defaults["_Hue"] = 0f;
                shader.m_defaults["_Saturation"] = 0f;
                shader.m_defaults["_Value"] = 0f;
                s_byName[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, object> m_values = new Dictionary<string, object>();
        private int m_renderQueue = -1;
        private Shader m_shader;

        // The renderer this material was made for by Renderer.material (null for shared materials).
        internal Renderer m_instanceOwner;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_values = new Dictionary<string, object>(source.m_values);
            m_renderQueue = source.m_renderQueue;
            name = source.name;
        }

        public Shader shader
        {
            get => m_shader;
            set => m_shader = value;
        }

        /// <summary>The material's own queue when set, else the shader's.</summary>
        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.renderQueue : 2000);
            set => m_renderQueue = value;
        }

        public bool HasProperty(string name)
        {
            return name != null && (m_values.ContainsKey(name) || (m_shader != null && m_shader.m_defaults.ContainsKey(name)));
        }

        private object Get(string name)
        {
            if (name != null)
            {
                if (m_values.TryGetValue(name, out object v))
                {
                    return v;
                }
                if (m_shader != null && m_shader.m_defaults.TryGetValue(name, out v))
                {
                    return v;
                }
            }
            return null;
        }

        public Color GetColor(string name) => Get(name) is Color c ? c : new Color(0f, 0f, 0f, 0f);

        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetFloat(string name, float value) => m_values[name] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private readonly Color[] m_pixels;

        /// <summary>A shared 4 x 4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4);
                    s_white.name = "UnityWhite";
                    for (int i = 0; i < s_white.m_pixels.Length; i++)
                    {
                        s_white.m_pixels[i] = Color.white;
                    }
                }
                return s_white;
            }
        }

        public Texture2D(int width, int height)
        {
            base.width = width;
            base.height = height;
            m_pixels = new Color[Math.Max(0, width) * Math.Max(0, height)];
            name = "";
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                m_pixels[y * width + x] = color;
            }
        }

        /// <summary>Uploads the pixels to the graphics device; there is none here.</summary>
        public void Apply()
        {
        }
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;

        public Mesh()
        {
            name = "";
        }

        // Getters hand out copies, as the engine does.
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_uv.Clone();
            set => m_uv = value != null ? (Vector2[])value.Clone() : new Vector2[0];
        }

        public Color[] colors
        {
            get => (Color[])m_colors.Clone();
            set => m_colors = value != null ? (Color[])value.Clone() : new Color[0];
        }

        /// <summary>All sub-meshes' triangles in one list; setting makes it a single sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_subMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                // The indices are stored as given, without checking them against the vertex count,
                // unlike Unity, which rejects a triangle array that refers to vertices out of
                // range and reports an error.
                m_subMeshes = new List<int[]> { value != null ? (int[])value.Clone() : new int[0] };
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                value = Math.Max(0, value);
                while (m_subMeshes.Count > value)
                {
                    m_subMeshes.RemoveAt(m_subMeshes.Count - 1);
                }
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new int[0]);
                }
            }
        }

        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();

        public void SetTriangles(int[] triangles, int submesh)
        {
            // An index past the last sub-mesh grows the sub-mesh list to fit, so
            // SetTriangles(tris, 3) on a one-sub-mesh mesh gives four sub-meshes. Unity instead
            // reports an out-of-bounds sub-mesh error and leaves the mesh unchanged unless
            // subMeshCount was raised first.
            if (submesh >= m_subMeshes.Count)
            {
                subMeshCount = submesh + 1;
            }
            m_subMeshes[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            for (int i = 1; i < m_vertices.Length; i++)
            {
                min = Vector3.Min(min, m_vertices[i]);
                max = Vector3.Max(max, m_vertices[i]);
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_subMeshes)
            {
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length)
                    {
                        continue;
                    }
                    Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face;
                    n[b] += face;
                    n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_normals = n;
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_colors = new Color[0];
            m_subMeshes = new List<int[]> { new int[0] };
            m_bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        internal void CopyFrom(Mesh source)
        {
            m_vertices = (Vector3[])source.m_vertices.Clone();
            m_normals = (Vector3[])source.m_normals.Clone();
            m_uv = (Vector2[])source.m_uv.Clone();
            m_colors = (Color[])source.m_colors.Clone();
            m_subMeshes = new List<int[]>();
            foreach (int[] sub in source.m_subMeshes)
            {
                m_subMeshes.Add((int[])sub.Clone());
            }
            m_bounds = source.m_bounds;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        /// <summary>A copy of the material slots.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[] { value };
                }
                else
                {
                    Material[] copy = (Material[])m_materials.Clone();
                    copy[0] = value;
                    m_materials = copy;
                }
            }
        }

        /// <summary>The first slot's material as this renderer's own copy (made on first use), as the engine does.</summary>
        public Material material
        {
            get => Instanced(0);
            set => sharedMaterial = value;
        }

        private Material Instanced(int slot)
        {
            if (slot >= m_materials.Length)
            {
                return null;
            }
            Material shared = m_materials[slot];
            if (shared == null || ReferenceEquals(shared.m_instanceOwner, this))
            {
                return shared;
            }
            Material own = new Material(shared);
            own.name = shared.name + " (Instance)";
            own.m_instanceOwner = this;
            Material[] copy = (Material[])m_materials.Clone();
            copy[slot] = own;
            m_materials = copy;
            return own;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>The mesh in its current pose; with no skinning here that is the shared mesh's data.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }
            if (sharedMesh != null)
            {
                mesh.CopyFrom(sharedMesh);
            }
            else
            {
                mesh.Clear();
            }
        }
    }

    public class LineRenderer : Renderer
    {
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();

        /// <summary>Drops the points the trail has laid; none are kept here, as nothing is drawn.</summary>
        public void Clear()
        {
        }
    }

    public enum LightType
    {
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
