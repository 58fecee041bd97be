// Stand-in for the Unity engine: renderers, materials, shaders, textures, sprites, lights, LOD groups and colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public partial class UnityException : Exception { public UnityException(string message) : base(message) { } }

public partial class Renderer : Component
{
    Material[] mats = Array.Empty<Material>();
    public bool enabled { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = (ShadowCastingMode)1;
    public ReflectionProbeUsage reflectionProbeUsage { get; set; } = (ReflectionProbeUsage)1;

    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set { mats = mats.Length == 0 ? new Material[1] : (Material[])mats.Clone(); mats[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
}

public partial class MeshRenderer : Renderer
{
}

public partial class SkinnedMeshRenderer : Renderer
{
    Bounds? ownBounds;
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = Array.Empty<Transform>();
    public Transform rootBone { get; set; }
    public Bounds localBounds { get => ownBounds ?? (sharedMesh ? sharedMesh.bounds : default); set => ownBounds = value; }
}

public partial class LineRenderer : Renderer
{
    Vector3[] points = Array.Empty<Vector3>();
    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
    public void SetPosition(int index, Vector3 position) => points[index] = position;
    public Vector3 GetPosition(int index) => points[index];
}

public partial class Material : Object
{
    Dictionary<string, float> floats = new();
    Dictionary<string, (Vector2 scale, Vector2 offset)> placements = new();
    Dictionary<string, string> tags = new();
    HashSet<string> keywords = new();
    int queue = -1;

    public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
    public Material(Material source) { shader = source.shader; name = source.name; CopyPropertiesFromMaterial(source); queue = source.queue; }
    public Shader shader { get; set; }
    public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
    public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
    public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new HashSet<string>(value ?? Array.Empty<string>()); }
    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public bool HasProperty(string name) => shader && shader.properties.Contains(name);
    public void SetOverrideTag(string tag, string value) => tags[tag] = value;

    public void SetFloat(string name, float value) => floats[name] = value;
    /// <summary>
    /// The colour is dropped here, unlike Unity, which stores it on the material, so
    /// CopyPropertiesFromMaterial and clones carry no colours.
    /// </summary>
    public void SetColor(string name, Color value) { }
    /// <summary>
    /// The texture is dropped here, unlike Unity, which stores it on the material.
    /// </summary>
    public void SetTexture(string name, Texture value) { }
    (Vector2 scale, Vector2 offset) Placement(string name) => placements.TryGetValue(name, out var p) ? p : (Vector2.one, Vector2.zero);
    public void SetTextureScale(string name, Vector2 value) => placements[name] = (value, Placement(name).offset);
    public void SetTextureOffset(string name, Vector2 value) => placements[name] = (Placement(name).scale, value);
    public void CopyPropertiesFromMaterial(Material m)
    {
        floats = new(m.floats);
        placements = new(m.placements); tags = new(m.tags); keywords = new(m.keywords); globalIlluminationFlags = m.globalIlluminationFlags;
    }
    internal override void AfterClone() => CopyPropertiesFromMaterial(this);
}

public partial class Shader : Object
{
    static readonly Dictionary<string, Shader> known = new();
    internal HashSet<string> properties = new();
    public int renderQueue { get; private set; } = 2000;
    static readonly string[] standard = { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic",
        "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength",
        "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec",
        "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
    public static Shader Find(string name)
    {
        if (known.TryGetValue(name, out Shader s) && s) return s;
        // Only Standard, Sprites/Default and UI/Default are known here, and any other name gives
        // null, unlike Unity, which finds any shader included in the build.
        string[] props = name switch { "Standard" => standard, "Sprites/Default" or "UI/Default" => new[] { "_MainTex", "_Color" }, _ => null };
        if (props == null) return null;
        return known[name] = new Shader { name = name, properties = new HashSet<string>(props), renderQueue = name == "Standard" ? 2000 : 3000 };
    }
}

public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
[Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

public partial class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public sealed partial class Texture2D : Texture
{
    byte[] pixels;
    static Texture2D white;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        base.width = width; base.height = height; format = textureFormat;
        pixels = new byte[width * height * Bpp];
    }
    public TextureFormat format { get; }
    public bool isReadable { get; private set; } = true;
    /// <summary>
    /// DXT1 and DXT5 count as 4 bytes per pixel here, unlike Unity, where they are block compressed
    /// at 8 and 16 bytes per 4x4 block.
    /// </summary>
    int Bpp => format switch { TextureFormat.Alpha8 => 1, TextureFormat.RGB24 => 3, _ => 4 };
    public static Texture2D whiteTexture
    {
        get
        {
            if (white) return white;
            white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            Array.Fill(white.pixels, (byte)255); return white;
        }
    }
    public void LoadRawTextureData(byte[] data)
    {
        if (data == null || data.Length < pixels.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
        Array.Copy(data, pixels, pixels.Length);
    }
    public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
    {
        if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable");
        // Any mip level other than 0 is silently skipped here, unlike Unity, which writes the data
        // into that mip level.
        if (mipLevel != 0) return;
        if (data.Length - sourceDataStartIndex < pixels.Length) throw new ArgumentException("SetPixelData: not enough data provided");
        Array.Copy(data, sourceDataStartIndex, pixels, 0, pixels.Length);
    }
    /// <summary>
    /// Only the readability flag changes here, unlike Unity, which uploads the pixels to the GPU
    /// and regenerates mipmaps when updateMipmaps is true.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
    internal override void AfterClone() => pixels = (byte[])pixels.Clone();
}

public sealed partial class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
    {
        if (!texture) throw new ArgumentNullException(nameof(texture));
        if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height) throw new ArgumentException("Could not create sprite: rect is outside the texture");
        return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }
}

public partial class Light : Behaviour
{
}

public partial struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
}

public partial class LODGroup : Component
{
    LOD[] lods = Array.Empty<LOD>();
    public LOD[] GetLODs() => lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
}

public partial class Collider : Component { }
