using System;
using System.IO;
using System.Reflection;
using EldeBex;
using UnityEngine;

namespace NordeTor.Quiver;

internal static class Model {
  /// <summary>
  /// A display-only accessory definition with no ingredients, used only to load the quiver mesh
  /// from "EldeBex.Quiver" (its icon is "EldeBex.Quiver.Icon").
  /// </summary>
  static readonly WeaponDefinition definition = new("NordeTor_Quiver", "Quiver", "Three-slot quiver", "Wishbone", "EldeBex.Quiver", 1, Array.Empty<Ingredient>()) { Kind = "Accessory", RecipeConfirmed = false };
  static WeaponAsset cached;
  static Sprite icon;
  static Texture2D texture;

  /// <summary>
  /// The asset is loaded once and shared; each call builds its own object tree under the mount and
  /// returns its root.
  /// </summary>
  internal static Transform Create(Transform mount) {
    ObjectDB db = ObjectDB.instance;
    if (!db) throw new InvalidOperationException("Item database not ready");
    WeaponAsset asset = cached ??= WeaponAsset.Load(definition, WeaponRegistry.FindMaterial(db, db.GetItemPrefab("Wood")), null, true);
    Transform root = new GameObject("NordeTor_Quiver").transform;
    root.SetParent(mount, false);
    for (int index = 0; index < asset.Meshes.Count; index++) {
      GameObject child = new(asset.Meshes[index].name) { layer = mount.gameObject.layer };
      child.transform.SetParent(root, false);
      child.AddComponent<MeshFilter>().sharedMesh = asset.Meshes[index];
      child.AddComponent<MeshRenderer>().sharedMaterial = asset.Materials[index];
    }
    return root;
  }

  /// <summary>
  /// Builds the icon once and caches it; the resource must hold raw 128x128 RGBA32 pixel data.
  /// </summary>
  internal static Sprite Icon() {
    if (icon) return icon;
    using Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(definition.Asset + ".Icon") ?? throw new FileNotFoundException("Quiver icon");
    using MemoryStream buffer = new(); input.CopyTo(buffer);
    texture = new(128, 128, TextureFormat.RGBA32, false); texture.LoadRawTextureData(buffer.ToArray()); texture.Apply(false, true);
    icon = Sprite.Create(texture, new(0, 0, 128, 128), new(.5f, .5f), 128);
    return icon;
  }

  internal static void Dispose() { if (icon) UnityEngine.Object.Destroy(icon); if (texture) UnityEngine.Object.Destroy(texture); icon = null; texture = null; }
}
