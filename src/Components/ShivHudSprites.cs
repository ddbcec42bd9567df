/*
 * Loads PNG images embedded in the assembly as sprites and caches them by file name, so later
 * calls for the same file reuse one sprite.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {
    public static class ShivHudSprites {
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        public static Sprite Load(string file) {
            // A destroyed Unity sprite compares equal to null, so such a cache entry is rebuilt
            // rather than returned.
            if (sprites.TryGetValue(file, out var cached) && cached != null) return cached;
            var assembly = Assembly.GetExecutingAssembly();
            string resource = null;
            // Matches by name suffix; the loop never breaks, so if several resources end with the
            // file name, the last one listed is used.
            foreach (var name in assembly.GetManifestResourceNames()) {
                if (name.EndsWith(file)) resource = name;
            }
            if (resource == null) return null;
            byte[] data;
            using (var stream = assembly.GetManifestResourceStream(resource))
            using (var memory = new MemoryStream()) {
                stream.CopyTo(memory);
                data = memory.ToArray();
            }
            // LoadImage replaces the 2x2 placeholder size with the decoded image's size.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(texture, data);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            // A negative bias picks sharper mip levels when the sprite is drawn small.
            texture.mipMapBias = -0.6f;
            texture.anisoLevel = 4;
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprites[file] = sprite;
            return sprite;
        }
    }
}
