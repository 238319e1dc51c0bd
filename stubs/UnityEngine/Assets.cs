// Stand-in of the Unity engine's assets and renderer components (UnityEngine): meshes keep their
// data and compute bounds, images read their size from a PNG header, asset bundles use the
// stand-in text format ("UnityFS", then one asset path a line). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();
        private List<int[]> subMeshes = new() { Array.Empty<int>() };
        public Vector3[] vertices => (Vector3[])points.Clone();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public int vertexCount => points.Length;
        /// <summary>
        /// Always true here, while in Unity a mesh imported without read/write access is not
        /// readable.
        /// </summary>
        public bool isReadable => true;
        public int subMeshCount => subMeshes.Count;
        public Bounds bounds { get; private set; }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void SetVertices(List<Vector3> inVertices) => points = inVertices.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (subMeshes.Count <= submesh)
                subMeshes.Add(Array.Empty<int>());
            subMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (points.Length == 0) return;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points)
                b.Encapsulate(p);
            bounds = b;
        }

        // Normals and tangents only matter for lighting, which the stand-in does not do.
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        internal override Object Copy()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.subMeshes = subMeshes.ToList();
            return copy;
        }

        /// <summary>Unit cube, four vertices a face, wound so each face's normal points outward.</summary>
        internal static Mesh Cube()
        {
            var axes = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (int face = 0; face < 6; face++)
            {
                Vector3 normal = axes[face % 3] * (face < 3 ? 1 : -1), u = axes[(face + 1) % 3], v = Vector3.Cross(normal, u);
                int start = vertices.Count;
                foreach (var (su, sv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                {
                    vertices.Add((normal + u * su + v * sv) * .5f);
                    uvs.Add(new Vector2((su + 1) / 2, (sv + 1) / 2));
                }
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { name = "Cube" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; } = null!;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault()!; set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a name it has no
        /// shader for.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new();
        public Shader shader { get; set; }
        public Texture? mainTexture { get; set; }
        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            colors = new Dictionary<string, Color>(source.colors);
        }

        /// <summary>
        /// True only for colors set before on this material, unlike Unity, which answers from the
        /// shader's property list.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.GetValueOrDefault(name);
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider { }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private readonly LOD[] lods = Array.Empty<LOD>();
        /// <summary>
        /// Always empty here, while Unity gives the LOD levels set on the group.
        /// </summary>
        public LOD[] GetLODs() => lods;
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size from a PNG's IHDR header; false for bytes that are no PNG.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only the size is read here and no pixels are decoded, while Unity's LoadImage
            // decodes the image and also accepts JPG data.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Png) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) => new() { texture = texture, rect = rect };
    }

    public sealed class Font : Object { }

    public sealed class AssetBundle : Object
    {
        private string[] paths = Array.Empty<string>();
        private readonly List<Object> loaded = new();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string[] lines = Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim()).ToArray();
            return lines[0] == "UnityFS" ? new AssetBundle { paths = lines.Skip(1).ToArray() } : null!;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!paths.Contains(name)) return null!;
            // Each load makes a new empty object named by the path, while Unity loads the asset's
            // stored data.
            var asset = (T)Activator.CreateInstance(typeof(T), true)!;
            asset.name = name;
            loaded.Add(asset);
            return asset;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                loaded.ForEach(a => a.destroyed = true);
            destroyed = true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
