// Stand-in for the Unity engine's meshes, materials, textures, lights and cameras (UnityEngine).
// There is no renderer: materials only store what is set on them, and a camera's Render clears its
// target texture to the background colour. Images are decoded with StbImageSharp and JPEG is
// encoded with StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = Array.Empty<Vector3>(), normalArray = Array.Empty<Vector3>();
        private Vector2[] uvArray = Array.Empty<Vector2>();
        private Vector4[] tangentArray = Array.Empty<Vector4>();
        private List<int[]> submeshes = new() { Array.Empty<int>() };
        public Bounds bounds;

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = (Vector4[])value.Clone(); }
        public int[] triangles
        {
            get => submeshes.SelectMany(s => s).ToArray();
            set { submeshes = new() { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        public void SetTriangles(IEnumerable<int> indices, int submesh, bool calculateBounds = true)
        {
            submeshes[submesh] = indices.ToArray();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetVertices(List<Vector3> points) => vertexArray = points.ToArray();
        public void MarkDynamic() { }

        public void Clear()
        {
            vertexArray = normalArray = Array.Empty<Vector3>();
            uvArray = Array.Empty<Vector2>();
            tangentArray = Array.Empty<Vector4>();
            submeshes = new() { Array.Empty<int>() };
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            bounds = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 point in vertexArray) bounds.Encapsulate(point);
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            foreach (int[] indices in submeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = vertexArray[indices[i]], b = vertexArray[indices[i + 1]], c = vertexArray[indices[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    for (int k = 0; k < 3; k++) sums[indices[i + k]] += face;
                }
            normalArray = sums.Select(n => n.normalized).ToArray();
        }

        public void RecalculateTangents()
        {
            var sums = new Vector3[vertexArray.Length];
            var bitangents = new Vector3[vertexArray.Length];
            if (uvArray.Length == vertexArray.Length)
                foreach (int[] indices in submeshes)
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        int i0 = indices[i], i1 = indices[i + 1], i2 = indices[i + 2];
                        Vector3 e1 = vertexArray[i1] - vertexArray[i0], e2 = vertexArray[i2] - vertexArray[i0];
                        Vector2 d1 = uvArray[i1] - uvArray[i0], d2 = uvArray[i2] - uvArray[i0];
                        float determinant = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(determinant) < 1e-12f) continue;
                        float r = 1 / determinant;
                        Vector3 tangent = (e1 * d2.y - e2 * d1.y) * r, bitangent = (e2 * d1.x - e1 * d2.x) * r;
                        foreach (int index in new[] { i0, i1, i2 }) { sums[index] += tangent; bitangents[index] += bitangent; }
                    }
            tangentArray = new Vector4[vertexArray.Length];
            for (int i = 0; i < vertexArray.Length; i++)
            {
                Vector3 normal = i < normalArray.Length ? normalArray[i] : Vector3.up;
                Vector3 tangent = (sums[i] - normal * Vector3.Dot(normal, sums[i])).normalized;
                if (tangent == Vector3.zero)
                    tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
                float handedness = Vector3.Dot(Vector3.Cross(normal, tangent), bitangents[i]) < 0 ? -1 : 1;
                tangentArray[i] = new Vector4(tangent.x, tangent.y, tangent.z, handedness);
            }
        }

        internal override Object Copy()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it cannot find; this stub always returns a new
        /// shader with that name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public enum ColorSpace { Gamma, Linear }
    /// <summary>
    /// Always Gamma here; in Unity it follows the project's colour space setting.
    /// </summary>
    public static class QualitySettings { public static ColorSpace activeColorSpace => ColorSpace.Gamma; }
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null; }
    public enum MaterialGlobalIlluminationFlags { None, RealtimeEmissive, BakedEmissive, EmissiveIsBlack = 4 }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();
        private readonly HashSet<string> keywords = new();
        private readonly Dictionary<string, string> tags = new();
        public Shader shader;
        public int renderQueue = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            properties = new(source.properties);
            keywords = new(source.keywords);
            tags = new(source.tags);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetInt(string property, int value) => properties[property] = (float)value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0;
        public void SetColor(string property, Color value) => properties[property] = value;
        public Color GetColor(string property) => properties.TryGetValue(property, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new();
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public int anisoLevel;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>Decodes a PNG or JPEG and takes its size; rows are stored bottom up.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            return true;
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            var rgb = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 3;
                    rgb[i] = c.r; rgb[i + 1] = c.g; rgb[i + 2] = c.b;
                }
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgb, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }

        /// <summary>Copies a block of the active render texture into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        /// <summary>
        /// Unity converts the texture to a compressed block format here; this stub leaves the
        /// pixels and format unchanged.
        /// </summary>
        public void Compress(bool highQuality) { }
    }

    public sealed class RenderTexture : Texture
    {
        internal readonly Color32[] Pixels;
        public static RenderTexture active;
        private RenderTexture(int width, int height) { this.width = width; this.height = height; Pixels = new Color32[width * height]; }
        /// <summary>
        /// Unity pools temporary textures and may hand back one already used; this stub makes a new
        /// one on every call.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => DestroyImmediate(texture);
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private MaterialPropertyBlock block;
        public bool enabled = true;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values.Clear();
            if (block != null) foreach (var pair in block.Values) properties.Values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        /// <summary>No skeleton moves here, so the baked pose is the mesh itself.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            // Setting triangles merges every submesh into one, unlike Unity, whose baked mesh
            // keeps the source's submeshes. Tangents are not copied either.
            mesh.triangles = sharedMesh.triangles;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1, range = 10;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000;
        public RenderTexture targetTexture;

        /// <summary>Nothing is drawn here: the target is only cleared to the background.</summary>
        public void Render()
        {
            if (!targetTexture || clearFlags != CameraClearFlags.SolidColor) return;
            Array.Fill(targetTexture.Pixels, (Color32)backgroundColor);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
