/*
 * Reads weapon models packed as gzip-compressed binary resources embedded in the assembly and
 * builds Unity meshes, materials, textures and icon sprites from them, then attaches them under a
 * parent transform as renderer hierarchies. Load is the entry point: it sends every kind except
 * "Dane" to the cached LoadV2 reader and reads "Dane" assets with an older layout, merging in a
 * quality sub-asset. Both readers fill the parallel Meshes and Materials lists, which Attach and
 * AttachNew walk by index. A small extension gives end-of-stream checks, and a reflection-built
 * delegate lets other code raise an inventory change notification.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EldeBex
{
    /// <summary>
    /// Holds one loaded weapon: Meshes[i] is always drawn with Materials[i], so every reader and
    /// merge step adds to both lists together to keep them the same length and in step.
    /// </summary>
    internal sealed class WeaponAsset
    {
        internal readonly List<Mesh> Meshes = new List<Mesh>();
        internal readonly List<Material> Materials = new List<Material>();
        /// <summary>
        /// Every Texture2D this asset creates, icons included, is kept here so the asset keeps a
        /// reference to everything it made.
        /// </summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Used only by the older "Dane" reader; lets repeated part names within one asset reuse
        /// one texture instead of uploading the same pixels twice.
        /// </summary>
        private readonly Dictionary<string, Texture2D> texturesByName = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, Material> materialsByName = new Dictionary<string, Material>();

        /// <summary>
        /// Built lazily by CrossedAxesIcon and then reused on later calls.
        /// </summary>
        private Sprite crossedAxesIcon;
        internal Sprite Icon;
        internal Sprite[] StyleIcons;

        internal Sprite CrossedAxesIcon()
        {
            // Unity's bool conversion is false both before the first build and after the sprite
            // has been destroyed, so either case rebuilds it.
            if (crossedAxesIcon) return crossedAxesIcon;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("EldeBex.BerserkerAxes.Icon")
                ?? throw new InvalidDataException("Missing crossed axes icon"))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                byte[] d = m.ToArray();
                // LoadRawTextureData needs exactly width * height * 4 bytes for RGBA32, here 128 *
                // 128 * 4 = 65536, so any other length is rejected before the texture is made.
                if (d.Length != 128 * 128 * 4) throw new InvalidDataException("Invalid crossed axes icon");
                Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                { name = "EldeBex_CrossedAxesIcon", wrapMode = TextureWrapMode.Clamp };
                t.LoadRawTextureData(d);
                // No mipmaps are built, and passing true for makeNoLongerReadable frees the CPU
                // copy after upload.
                t.Apply(false, true);
                textures.Add(t);
                crossedAxesIcon = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128);
            }
            return crossedAxesIcon;
        }

        /// <summary>
        /// Reads a length-prefixed UTF-8 name. The prefix must be 1 to 512 bytes, and a short read
        /// throws, so a damaged length cannot cause a huge allocation or a partial name.
        /// </summary>
        private static string String(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 1 || n > 512) throw new InvalidDataException("Invalid asset name");
            byte[] b = r.ReadBytes(n);
            if (b.Length != n) throw new EndOfStreamException();
            return System.Text.Encoding.UTF8.GetString(b);
        }
        /// <summary>
        /// Reads a count and accepts 0 through max inclusive. Zero is allowed here, so callers that
        /// need at least one item check that on their own.
        /// </summary>
        private static int Count(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > max) throw new InvalidDataException("Asset count out of bounds");
            return n;
        }
        private sealed class RawTexture { internal int Width, Height; internal byte[] Bytes; }
        /// <summary>
        /// Process-wide cache keyed by resource name, so the second LoadV2 call for the same Asset
        /// returns the first result and ignores the source material passed that time.
        /// </summary>
        private static readonly Dictionary<string, WeaponAsset> imported = new Dictionary<string, WeaponAsset>();

        /// <summary>
        /// Reads the newer asset layout in order: header, raw texture table, materials that point
        /// into that table by index, then meshes that point into the material table by index. After
        /// that come the inventory icon and, when Styles &gt; 1, one icon per style.
        /// </summary>
        private static WeaponAsset LoadV2(WeaponDefinition definition, Material source)
        {
            if (imported.TryGetValue(definition.Asset, out WeaponAsset existing)) return existing;
            WeaponAsset asset = new WeaponAsset();
            using (Stream s0 = Assembly.GetExecutingAssembly().GetManifestResourceStream(definition.Asset)
                ?? throw new InvalidDataException("Missing asset " + definition.Asset))
            using (GZipStream z = new GZipStream(s0, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(z))
            {
                // The stream must start with the fixed magic value and then version 2; anything
                // else is rejected before any data is read.
                if (r.ReadInt32() != 0x3258414F || r.ReadInt32() != 2)
                    throw new InvalidDataException("Invalid imported asset header");
                int textureCount = Count(r, 1024);
                RawTexture[] raw = new RawTexture[textureCount];
                for (int i = 0; i < textureCount; i++)
                {
                    int width = Count(r, 1024), height = Count(r, 1024);
                    if (width == 0 || height == 0) throw new InvalidDataException("Empty texture");
                    // checked() turns an overflowing size into an exception. With both sides
                    // capped at 1024 the largest read is 1024 * 1024 * 4 = 4194304 bytes.
                    byte[] bytes = r.ReadBytes(checked(width * height * 4));
                    if (bytes.Length != width * height * 4) throw new EndOfStreamException();
                    raw[i] = new RawTexture { Width = width, Height = height, Bytes = bytes };
                }
                // Raw pixels become GPU textures only when a material asks for them, and at most
                // once per (index, colour space) pair.
                Dictionary<string, Texture2D> textureByUse = new Dictionary<string, Texture2D>();
                Texture2D Imported(int index, bool linear)
                {
                    if (index < 0 || index >= raw.Length) throw new InvalidDataException("Texture index out of bounds");
                    // The key joins the index with the colour-space flag, so index 2 requested as
                    // linear gives "2/True". Normal and metal-gloss lookups of the same index
                    // share one texture, while an sRGB albedo lookup of it gets its own.
                    string key = index + "/" + linear;
                    if (textureByUse.TryGetValue(key, out Texture2D cached)) return cached;
                    RawTexture texture = raw[index];
                    Texture2D result = new Texture2D(texture.Width, texture.Height, TextureFormat.RGBA32, true, linear)
                    { name = definition.Asset + "_" + key, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
                    result.SetPixelData(texture.Bytes, 0);
                    // Builds mipmaps from the uploaded level and then drops the CPU copy.
                    result.Apply(true, true);
                    textureByUse[key] = result;
                    asset.textures.Add(result);
                    return result;
                }
                int materialCount = Count(r, 1024);
                Material[] materials = new Material[materialCount];
                for (int i = 0; i < materialCount; i++)
                {
                    string name = String(r);
                    int albedo = r.ReadInt32(), normal = r.ReadInt32(), metalGloss = r.ReadInt32();
                    // Starts from a copy of the source material, clears its keywords, and lets
                    // renderQueue -1 fall back to the shader's own queue. The float settings below
                    // then fix the Standard shader's opaque blend mode.
                    Material material = new Material(source) { name = name, shaderKeywords = Array.Empty<string>(), renderQueue = -1 };
                    material.SetOverrideTag("RenderType", "Opaque");
                    material.SetFloat("_Mode", 0);
                    material.SetFloat("_SrcBlend", 1);
                    material.SetFloat("_DstBlend", 0);
                    material.SetFloat("_ZWrite", 1);
                    material.SetColor("_Color", Color.white);
                    material.SetTexture("_MainTex", Imported(albedo, false));
                    material.SetTextureScale("_MainTex", Vector2.one);
                    material.SetTextureOffset("_MainTex", Vector2.zero);
                    // Longsword and ArmourFang use full-strength normals and add an occlusion map.
                    // Every other kind uses a 0.65 bump scale and no occlusion.
                    bool forged = definition.Kind == "Longsword" || definition.Kind == "ArmourFang";
                    material.SetTexture("_BumpMap", Imported(normal, true));
                    material.SetFloat("_BumpScale", forged ? 1f : 0.65f);
                    material.EnableKeyword("_NORMALMAP");
                    material.SetTexture("_MetallicGlossMap", Imported(metalGloss, true));
                    material.SetFloat("_GlossMapScale", 1f);
                    material.EnableKeyword("_METALLICGLOSSMAP");
                    if (forged)
                    {
                        // The occlusion map reuses the metal-gloss index with the same linear
                        // flag, so it hits the cache and creates no extra texture.
                        material.SetTexture("_OcclusionMap", Imported(metalGloss, true));
                        material.SetFloat("_OcclusionStrength", 1f);
                    }
                    // Emission is forced off, and the GI flag is set to match, so parts copied
                    // from the source material cannot glow. Each property is only written if the
                    // shader has it.
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                    if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
                    material.DisableKeyword("_EMISSION");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                    materials[i] = material;
                }
                int meshCount = Count(r, 4096);
                for (int i = 0; i < meshCount; i++)
                {
                    string name = String(r);
                    int materialIndex = r.ReadInt32();
                    if (materialIndex < 0 || materialIndex >= materials.Length) throw new InvalidDataException("Invalid material index");
                    // The 65000 cap keeps vertex indices under the 65535 limit of Unity's default
                    // 16-bit mesh index format.
                    int vertexCount = Count(r, 65000);
                    if (vertexCount < 3) throw new InvalidDataException("Empty mesh");
                    Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        vertices[v] = ReadVector(r);
                        normals[v] = ReadVector(r);
                        uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    int indexCount = Count(r, 200000);
                    // Indices form triangles, so the count must be a multiple of 3. Zero indices
                    // is accepted here, unlike the Dane reader, which requires at least 3.
                    if (indexCount % 3 != 0) throw new InvalidDataException("Invalid triangle count");
                    int[] indices = new int[indexCount];
                    for (int n = 0; n < indexCount; n++)
                    {
                        indices[n] = r.ReadInt32();
                        if (indices[n] < 0 || indices[n] >= vertexCount) throw new InvalidDataException("Invalid mesh index");
                    }
                    Mesh mesh = new Mesh { name = name };
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    // Triangles are set after the vertex arrays because Unity checks every index
                    // against the current vertex count. Tangents are computed from the normals and
                    // UVs already set and are needed for the normal map to shade correctly.
                    mesh.triangles = indices;
                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();
                    asset.Meshes.Add(mesh);
                    // Appending the mesh's material right after the mesh keeps the two lists
                    // aligned. Several meshes may share one Material instance.
                    asset.Materials.Add(materials[materialIndex]);
                }
                // After the last mesh the stream must be at its end; any leftover byte means the
                // layout did not match and the whole asset is rejected.
                if (r.ReadByteSafe() != -1) throw new InvalidDataException("Trailing asset bytes");
            }
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream(definition.Asset + ".Icon"))
            {
                if (icon == null) throw new InvalidDataException("Missing icon");
                byte[] iconBytes = new byte[128 * 128 * 4];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
                // the 65536-byte buffer is full or the stream ends.
                while (read < iconBytes.Length)
                {
                    int count = icon.Read(iconBytes, read, iconBytes.Length - read);
                    if (count <= 0) break;
                    read += count;
                }
                if (read != iconBytes.Length) throw new EndOfStreamException();
                Texture2D iconTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                { name = definition.Name + " icon", wrapMode = TextureWrapMode.Clamp };
                iconTexture.LoadRawTextureData(iconBytes);
                iconTexture.Apply(false, true);
                asset.textures.Add(iconTexture);
                asset.Icon = Sprite.Create(iconTexture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128);
            }
            // Style icons are loaded only when there is more than one style. With Styles of 0 or
            // 1, StyleIcons stays null.
            if (definition.Styles > 1)
            {
                asset.StyleIcons = new Sprite[definition.Styles];
                for (int i = 0; i < definition.Styles; i++)
                {
                    using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream(definition.Asset + ".Style" + i + ".Icon"))
                    {
                        if (icon == null) throw new InvalidDataException("Missing shield style icon " + i);
                        byte[] iconBytes = new byte[128 * 128 * 4];
                        int read = 0;
                        while (read < iconBytes.Length)
                        {
                            int count = icon.Read(iconBytes, read, iconBytes.Length - read);
                            if (count <= 0) break;
                            read += count;
                        }
                        if (read != iconBytes.Length) throw new EndOfStreamException();
                        Texture2D styleTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                        { name = definition.Name + " style " + i, wrapMode = TextureWrapMode.Clamp };
                        styleTexture.LoadRawTextureData(iconBytes);
                        styleTexture.Apply(false, true);
                        asset.textures.Add(styleTexture);
                        asset.StyleIcons[i] = Sprite.Create(styleTexture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128);
                    }
                }
            }
            // The asset is cached only after every part, icons included, has loaded; a throw
            // anywhere above leaves nothing cached for this name.
            imported.Add(definition.Asset, asset);
            return asset;
        }

        /// <summary>
        /// Builds a new weapon object under parent. Its pose comes from Plugin.Mount, and the
        /// kind-specific rotation and size corrections are applied on top. One child renderer is
        /// made per mesh. Bows, ArmourFang and BerserkerAxes get extra visual components.
        /// </summary>
        internal GameObject AttachNew(Transform parent, Quaternion frame, WeaponDefinition definition, bool companion = false)
        {
            GameObject root = new GameObject(companion ? "EldeBex_OffHand" : "EldeBex_WeaponModel");
            root.transform.SetParent(parent, false);
            ApprovedFit.Pose pose = Plugin.Mount(definition);
            root.transform.localPosition = pose.Position;
            // The composed order is frame, then kind correction, then the pose's Euler rotation.
            // Fitting.Attach below receives only frame times the correction, without the pose
            // rotation.
            root.transform.localRotation = frame * MountCorrection(definition.Kind) * Quaternion.Euler(pose.Rotation);
            root.transform.localScale = Vector3.one * pose.Scale * SizeCorrection(definition.Kind);
            Fitting.Attach(root, definition.Prefab, frame * MountCorrection(definition.Kind), SizeCorrection(definition.Kind));
            // This assumes Fitting.Attach has already added a ModelPose to root; GetComponent
            // would otherwise return null here.
            if (companion) root.GetComponent<ModelPose>().Extra = new Vector3(0.12f, 0, 0.03f);
            Transform mesh = root.transform;
            // ArmourFang meshes hang under an extra pivot with ArmourFangModeVisual, so that
            // component can move the mesh apart from root's pose.
            if (definition.Kind == "ArmourFang")
            {
                GameObject pivot = new GameObject("EldeBex_FangModePivot") { layer = parent.gameObject.layer };
                pivot.transform.SetParent(root.transform, false);
                pivot.AddComponent<ArmourFangModeVisual>();
                mesh = pivot.transform;
            }
            BowVisual bow = null;
            if (definition.Kind == "Bow") bow = root.AddComponent<BowVisual>();
            for (int i = 0; i < Meshes.Count; i++)
            {
                // For bows, meshes whose names contain "Bowstring" (any case) are skipped; the
                // string is made later by CreateString instead.
                if (bow && Meshes[i].name.IndexOf("Bowstring", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                GameObject child = new GameObject(Meshes[i].name) { layer = parent.gameObject.layer };
                child.transform.SetParent(mesh, false);
                // Bow meshes get their renderer from BowVisual.AddMesh; all other kinds get a
                // plain MeshRenderer and MeshFilter sharing the loaded mesh.
                Renderer renderer = bow ? bow.AddMesh(child, Meshes[i]) : (Renderer)child.AddComponent<MeshRenderer>();
                if (!bow) { child.AddComponent<MeshFilter>().sharedMesh = Meshes[i]; }
                renderer.sharedMaterial = Materials[i];
                // Initial visibility is decided per material name, so quality-specific parts can
                // start hidden.
                renderer.enabled = QualityVisual.Visible(definition, Materials[i].name);
            }
            root.AddComponent<QualityVisual>().DefinitionKey = definition.Prefab;
            // The bow string uses Materials[0], so a Bow asset must have at least one mesh.
            if (bow) bow.CreateString(Materials[0]);
            // The companion flag stops the recursion after one level: the main BerserkerAxes model
            // makes one off-hand copy, moved 0.12 along x and 0.03 along z, and links it through
            // DualWieldVisual.
            if (definition.Kind == "BerserkerAxes" && !companion)
            {
                GameObject other = AttachNew(parent, frame, definition, true);
                other.transform.localPosition += new Vector3(0.12f, 0, 0.03f);
                root.AddComponent<DualWieldVisual>().Other = other.transform;
            }
            return root;
        }

        /// <summary>
        /// Scale factor per kind, for example "Spear" gives 1.3, "RoundShield" 1.2, and any kind
        /// not listed gives 1.
        /// </summary>
        internal static float SizeCorrection(string kind)
        {
            return kind == "Sword" || kind == "BeardedAxe" || kind == "BerserkerAxes" ? 1.56f
                : kind == "RoundShield" ? 1.2f : kind == "Spear" || kind == "Bow" ? 1.3f : 1f;
        }

        /// <summary>
        /// Extra rotation per kind, placed between the caller's frame and the pose rotation. Kinds
        /// not listed get no extra rotation.
        /// </summary>
        private static Quaternion MountCorrection(string kind)
        {
            if (kind == "Spear") return Quaternion.Euler(0f, 0f, 180f);
            if (kind == "RoundShield") return Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(0f, 0f, 90f);
            if (kind == "KiteShield") return Quaternion.Euler(0f, 0f, 135f);
            return Quaternion.identity;
        }
        /// <summary>
        /// Entry point for loading. Every kind except "Dane" goes to LoadV2. "Dane" assets are read
        /// from the older layout without caching, so each call builds new objects. The resource
        /// argument and loadIcon exist for the recursive quality load.
        /// </summary>
        internal static WeaponAsset Load(WeaponDefinition definition, Material source, string resource = null, bool loadIcon = true)
        {
            if (definition.Kind != "Dane") return LoadV2(definition, source);
            WeaponAsset asset = new WeaponAsset();
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource ?? definition.Asset)
                ?? throw new InvalidDataException("Missing weapon asset " + definition.Asset))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(gzip))
            {
                // The older layout starts with a different magic value and version 1.
                if (r.ReadInt32() != 0x4F415258 || r.ReadInt32() != 1) throw new InvalidDataException("Unsupported weapon asset");
                int materialCount = r.ReadInt32();
                if (materialCount < 1 || materialCount > 128) throw new InvalidDataException("Invalid material count");
                for (int i = 0; i < materialCount; i++)
                {
                    // Each record gives a part name, its three textures, then its mesh; one
                    // material and one mesh are added per record.
                    int length = r.ReadInt32();
                    if (length < 1 || length > 128) throw new InvalidDataException("Invalid part name");
                    string part = System.Text.Encoding.UTF8.GetString(r.ReadBytes(length));
                    // Albedo stays sRGB. Normal and metal-gloss are loaded linear, and only the
                    // normal map goes through the OpenGLES repacking in ReadTexture.
                    Texture2D albedo = asset.ReadTexture(r, part + "_Albedo", false, false);
                    Texture2D normal = asset.ReadTexture(r, part + "_Normal", true, true);
                    Texture2D metalGloss = asset.ReadTexture(r, part + "_MetalGloss", true, false);
                    // A repeated part name reuses the first material for that part, but its
                    // texture and mesh data are still read so the stream stays aligned.
                    if (!asset.materialsByName.TryGetValue(part, out Material material))
                    {
                        material = new Material(source) { name = "EldeBex_" + part };
                        material.shaderKeywords = Array.Empty<string>();
                        material.renderQueue = -1;
                        material.SetOverrideTag("RenderType", "Opaque");
                        material.SetFloat("_Mode", 0);
                        material.SetFloat("_SrcBlend", 1);
                        material.SetFloat("_DstBlend", 0);
                        material.SetFloat("_ZWrite", 1);
                        material.SetTexture("_MainTex", albedo);
                        material.SetTextureScale("_MainTex", Vector2.one);
                        material.SetTextureOffset("_MainTex", Vector2.zero);
                        material.SetColor("_Color", Color.white);
                        material.SetTexture("_BumpMap", normal);
                        // HonedEdge parts get no bump at all. Others take the configured normal
                        // strength, and the value is fixed when the material is created.
                        material.SetFloat("_BumpScale", part == "HonedEdge" ? 0f : Plugin.NormalStrength.Value);
                        material.SetTexture("_MetallicGlossMap", metalGloss);
                        material.SetFloat("_GlossMapScale", part.StartsWith("Tier10_", StringComparison.Ordinal) ? 0.55f : 1f);
                        material.SetFloat("_Glossiness", 0.35f);
                        // Parts named with the Tier10_ prefix get a lower gloss scale (0.55) and
                        // have glossy reflections turned off.
                        if (part.StartsWith("Tier10_", StringComparison.Ordinal))
                        {
                            if (material.HasProperty("_GlossyReflections")) material.SetFloat("_GlossyReflections", 0f);
                            material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
                        }
                        material.EnableKeyword("_NORMALMAP");
                        material.EnableKeyword("_METALLICGLOSSMAP");
                        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                        if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
                        material.DisableKeyword("_EMISSION");
                        material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                        asset.materialsByName.Add(part, material);
                    }
                    int count = r.ReadInt32();
                    if (count < 3 || count > 65000) throw new InvalidDataException("Invalid vertex count");
                    Vector3[] vertices = new Vector3[count], normals = new Vector3[count];
                    Vector2[] uvs = new Vector2[count];
                    Color32[] colors = new Color32[count];
                    for (int v = 0; v < count; v++)
                    {
                        vertices[v] = ReadVector(r);
                        normals[v] = ReadVector(r);
                        uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                        // Every vertex gets opaque white vertex colour.
                        colors[v] = new Color32(255, 255, 255, 255);
                    }
                    int triangles = r.ReadInt32();
                    if (triangles < 3 || triangles > 200000 || triangles % 3 != 0) throw new InvalidDataException("Invalid triangles");
                    int[] indices = new int[triangles];
                    for (int n = 0; n < triangles; n++)
                    {
                        indices[n] = r.ReadInt32();
                        if (indices[n] < 0 || indices[n] >= count) throw new InvalidDataException("Invalid index");
                    }
                    Mesh mesh = new Mesh { name = "EldeBex_" + part };
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.colors32 = colors;
                    mesh.triangles = indices;
                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();
                    asset.Meshes.Add(mesh);
                    asset.Materials.Add(material);
                }
                // As in LoadV2, the stream must end exactly after the last record.
                if (r.BaseStream.ReadByte() != -1) throw new InvalidDataException("Unexpected asset bytes");
            }
            // The icon is read only on the top-level call; the recursive quality load passes
            // loadIcon false.
            if (loadIcon) using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream(definition.Asset + ".Icon"))
            {
            if (image == null) throw new InvalidDataException("Missing icon");
            byte[] raw = new byte[128 * 128 * 4];
            int total = 0;
            while (total < raw.Length) { int read = image.Read(raw, total, raw.Length - total); if (read <= 0) break; total += read; }
            if (total != raw.Length) throw new InvalidDataException("Incomplete icon");
                Texture2D icon = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                { name = "EldeBex_DaneAxeIcon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                icon.LoadRawTextureData(raw);
                icon.Apply(false, true);
                asset.textures.Add(icon);
                asset.Icon = Sprite.Create(icon, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128);
            }
            // For the "EldeBex_DaneAxe" prefab, a second resource ending in ".Quality" is loaded
            // and its meshes, materials and textures are appended. The lists stay aligned because
            // both come from one asset. Passing loadIcon false makes this recursion stop after one
            // level.
            if (loadIcon && definition.Prefab == "EldeBex_DaneAxe")
            {
                WeaponAsset quality = Load(definition, source, definition.Asset + ".Quality", false);
                asset.Meshes.AddRange(quality.Meshes);
                asset.Materials.AddRange(quality.Materials);
                asset.textures.AddRange(quality.textures);
            }
            return asset;
        }

        /// <summary>
        /// Reads one texture record and always consumes its pixel bytes, even when a texture of the
        /// same name already exists, because skipping them would misalign the rest of the stream.
        /// </summary>
        private Texture2D ReadTexture(BinaryReader r, string name, bool linear, bool normal)
        {
            int width = r.ReadInt32();
            int height = r.ReadInt32();
            if (width < 1 || height < 1 || width > 1024 || height > 1024) throw new InvalidDataException("Invalid texture");
            byte[] bytes = r.ReadBytes(width * height * 4);
            if (bytes.Length != width * height * 4) throw new EndOfStreamException();
            if (texturesByName.TryGetValue(name, out Texture2D reused)) return reused;
            // On OpenGLES devices, normal-map pixels are repacked in place. X moves from alpha to
            // red, and Z is rebuilt into blue from the X in alpha and the Y in green. Alpha is
            // then set to 255.
            if (normal && SystemInfo.graphicsDeviceType.ToString().StartsWith("OpenGLES", StringComparison.Ordinal))
            {
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    float x = bytes[i + 3] / 127.5f - 1f, y = bytes[i + 1] / 127.5f - 1f;
                    bytes[i] = bytes[i + 3];
                    // Worked example: alpha 128 and green 128 give x and y of about 0.0039. Z =
                    // sqrt(1 - x² - y²) is about 0.99998, and (z * 0.5 + 0.5) * 255 truncates to
                    // 254. Max(0, …) keeps the square root real when x² + y² > 1.
                    bytes[i + 2] = (byte)((Mathf.Sqrt(Mathf.Max(0f, 1f - x * x - y * y)) * 0.5f + 0.5f) * 255f);
                    bytes[i + 3] = 255;
                }
            }
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true, linear)
            {
                name = "EldeBex_" + name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Repeat
            };
            texture.SetPixelData(bytes, 0);
            texture.Apply(true, true);
            textures.Add(texture);
            // Add throws on a repeated name, but a repeated name never gets here because of the
            // lookup above.
            texturesByName.Add(name, texture);
            return texture;
        }

        private static Vector3 ReadVector(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        /// <summary>
        /// Attach for the older "Dane" layout. It is used when there is no definition or the kind
        /// is "Dane"; any other kind goes to AttachNew. The pose is always looked up as
        /// "EldeBex_DaneAxe" and turned 180 degrees about Y.
        /// </summary>
        internal void Attach(Transform parent, Quaternion frame, float grip, WeaponDefinition definition = null)
        {
            if (definition != null && definition.Kind != "Dane") { AttachNew(parent, frame, definition); return; }
            GameObject root = new GameObject("EldeBex_WeaponModel");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = ApprovedFit.For("EldeBex_DaneAxe").Position;
            root.transform.localRotation = frame * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(ApprovedFit.For("EldeBex_DaneAxe").Rotation);
            root.transform.localScale = Vector3.one * ApprovedFit.For("EldeBex_DaneAxe").Scale;
            Fitting.Attach(root, "EldeBex_DaneAxe", frame * Quaternion.Euler(0f, 180f, 0f));
            for (int i = 0; i < Meshes.Count; i++)
            {
                GameObject child = new GameObject(Meshes[i].name)
                {
                    layer = parent.gameObject.layer
                };
                child.transform.SetParent(root.transform, false);
                // Each mesh is shifted down by grip along local Y, so the grip point sits at
                // root's origin.
                child.transform.localPosition = new Vector3(0f, -grip, 0f);
                child.AddComponent<MeshFilter>().sharedMesh = Meshes[i];
                MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = Materials[i];
                renderer.enabled = QualityVisual.IsVisible(Materials[i].name);
                // Blended reflection probes are requested for these renderers; AttachNew does not
                // set this.
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            }
            root.AddComponent<QualityVisual>().DefinitionKey = "EldeBex_DaneAxe";
        }
    }

    internal static class BinaryReadExtensions
    {
        /// <summary>
        /// Returns the next byte of the underlying stream, or -1 at its end; the readers use the -1
        /// to check that nothing follows the data.
        /// </summary>
        internal static int ReadByteSafe(this BinaryReader r)
        {
            return r.BaseStream.ReadByte();
        }
    }

    internal static class InventoryRefresh
    {
        /// <summary>
        /// Builds an open-instance delegate to Inventory's Changed method, public or not, with the
        /// target inventory as the first argument. If no such method exists, GetMethod returns null
        /// and the static initializer throws when this class is first used.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> changed =
            (Action<Inventory, bool, bool>)typeof(Inventory).GetMethod(
                "Changed",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .CreateDelegate(typeof(Action<Inventory, bool, bool>));

        /// <summary>
        /// Raises the inventory's change handling with both flags false.
        /// </summary>
        internal static void Notify(Inventory inventory) { changed(inventory, false, false); }
    }
}
