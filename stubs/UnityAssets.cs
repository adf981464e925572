// Stand-in for Unity's assets and renderers: meshes, shaders, materials, textures (PNG and JPG decoded
// by StbImageSharp), sprites, renderers, cameras, lights, the animator's humanoid bones, and the render
// pipeline's hooks. Nothing is drawn: renderers keep the state a renderer would draw from.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum HumanBodyBones { LeftHand = 17, RightHand = 18 }

    public class Mesh : Object
    {
        public IndexFormat indexFormat;
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Vector4[] tangents = new Vector4[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }

        // Each vertex normal is the sum of its triangles' normals, normalised.
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                Vector3 face = Vector3.Cross(vertices[triangles[t + 1]] - vertices[triangles[t]], vertices[triangles[t + 2]] - vertices[triangles[t]]);
                for (int k = 0; k < 3; k++) sums[triangles[t + k]] += face;
            }
            normals = sums.Select(n => n.normalized).ToArray();
        }

        // Tangents across each normal, towards +X where they can be.
        public void RecalculateTangents()
        {
            // Unlike Unity, which builds tangents from the mesh's UVs and normals, this stub
            // ignores uv: each tangent is up × normal, or +X when the normal is nearly vertical,
            // and w is always 1.
            tangents = normals.Select(n =>
            {
                Vector3 t = Vector3.Cross(Vector3.up, n);
                t = t.sqrMagnitude > 1e-6f ? t.normalized : Vector3.right;
                return new Vector4(t.x, t.y, t.z, 1f);
            }).ToArray();
        }
    }

    public class Shader : Object
    {
        // The shaders of the loaded render pipeline; the host adds them.
        internal static readonly List<string> Available = new List<string>();
        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        public readonly HashSet<string> shaderKeywords = new HashSet<string>();
        public readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }

        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out float v) ? v : 0f;
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;
        public void SetTexture(string property, Texture value) => textures[property] = value;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out Texture t) ? t : null;
        public void SetTextureOffset(string property, Vector2 offset) => offsets[property] = offset;
        /// <summary>
        /// Only properties set through this stub's setters count, unlike Unity, where HasProperty
        /// answers from the properties the shader declares, whether set or not.
        /// </summary>
        public bool HasProperty(string property) => floats.ContainsKey(property) || colors.ContainsKey(property) || textures.ContainsKey(property);
        public void EnableKeyword(string keyword) => shaderKeywords.Add(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;
        public TextureFormat format;
        public bool mipmap, linear;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            mipmap = mipChain;
            this.linear = linear;
            pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32()
        {
            if (pixels == null) throw new ArgumentException($"Texture '{name}' is not readable.");
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (pixels == null) throw new ArgumentException($"Texture '{name}' is not readable.");
            pixels = (Color32[])colors.Clone();
        }

        // Uploads the pixels; the CPU copy goes when the texture is made non-readable.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) pixels = null;
        }

        /// <summary>
        /// Always sets DXT5 and leaves the pixels as they are, unlike Unity, which picks DXT1 for
        /// textures without alpha, DXT5 for those with alpha, and converts the pixel data.
        /// </summary>
        public void Compress(bool highQuality) => format = TextureFormat.DXT5;

        internal void Load(int w, int h, Color32[] data)
        {
            width = w;
            height = h;
            pixels = data;
            format = TextureFormat.RGBA32;
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPG into the texture, bottom row first as Unity keeps them.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            tex.Load(image.Width, image.Height, pixels);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// Pivot and pixelsPerUnit are ignored here, unlike Unity, which keeps them on the sprite
        /// (pivot, pixelsPerUnit).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public MotionVectorGenerationMode motionVectorGenerationMode;
        public uint renderingLayerMask = 1U;
        [SerializeField] private MaterialPropertyBlock block;

        /// <summary>
        /// Reads and writes the shared material itself, unlike Unity, where reading material first
        /// gives the renderer its own copy of the shared material, so changes here reach every
        /// renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.colors.Clear();
            if (block != null) foreach (var pair in block.colors) properties.colors[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Passing null throws here, unlike Unity, where SetPropertyBlock(null) clears the
            // renderer's block. Only colours are carried, since this stub's block holds nothing
            // else.
            block = new MaterialPropertyBlock();
            foreach (var pair in properties.colors) block.colors[pair.Key] = pair.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Camera : Behaviour { }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    // A humanoid avatar: which bone of the model stands for which human bone, by name.
    public class Avatar : Object
    {
        public bool isHuman;
        public readonly Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
    }

    public class Animator : Behaviour
    {
        public Avatar avatar;
        public bool isHuman => avatar != null && avatar.isHuman;
        // The pose it animates: with no clips, the placement its bones had when it started.
        private (Transform bone, Vector3 position, Quaternion rotation)[] pose;

        // Puts the bones back into the animated pose, as the animation step does each frame.
        internal void Animate()
        {
            pose = pose ?? GetComponentsInChildren<Transform>(true).Where(t => t != transform).Select(t => (t, t.localPosition, t.localRotation)).ToArray();
            foreach ((Transform bone, Vector3 position, Quaternion rotation) in pose)
            {
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            isHuman && avatar.humanBones.TryGetValue(humanBoneId, out string bone)
                ? GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == bone)
                : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        internal static void Render(List<Camera> cameras) => beginContextRendering?.Invoke(default, cameras);
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        // Sets the keywords that the material's surface properties and maps call for.
        public static void ValidateMaterial(Material material)
        {
            // Keywords are only ever added here, never removed, and queue, tags and render states
            // stay as they were, unlike HDRP, which also turns off keywords the properties no
            // longer call for and sets the render queue and states.
            if (material.GetFloat("_SurfaceType") == 1f) material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (material.GetFloat("_BlendMode") == 1f) material.EnableKeyword("_BLENDMODE_ADD");
            if (material.GetFloat("_DoubleSidedEnable") == 1f) material.EnableKeyword("_DOUBLESIDED_ON");
            if (material.GetTexture("_NormalMap") != null) material.EnableKeyword("_NORMALMAP");
            if (material.GetTexture("_MaskMap") != null) material.EnableKeyword("_MASKMAP");
        }
    }
}
