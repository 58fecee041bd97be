/*
 * Lazily builds one 128×128 sprite from raw RGBA32 bytes in an embedded resource, then caches it.
 * Dispose destroys the sprite and its texture.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EldeBex.Carrier;

internal static class Model {
  internal static Sprite Icon() {
    if (icon) return icon;
    using Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("EldeBex.JavelinCarrier.Icon");
    if (input == null) throw new FileNotFoundException("Javelin carrier icon");
    using MemoryStream buffer = new(); input.CopyTo(buffer);
    // Raw data must be 128 × 128 × 4 = 65,536 bytes. Apply(false, true) uploads without mipmaps
    // and makes the texture non-readable.
    texture = new(128, 128, TextureFormat.RGBA32, false); texture.LoadRawTextureData(buffer.ToArray()); texture.Apply(false, true);
    icon = Sprite.Create(texture, new(0, 0, 128, 128), new(.5f, .5f), 128);
    return icon;
  }
  internal static void Dispose() { if (icon) UnityEngine.Object.Destroy(icon); if (texture) UnityEngine.Object.Destroy(texture); icon = null; texture = null; }
  static Sprite icon;
  static Texture2D texture;
}
