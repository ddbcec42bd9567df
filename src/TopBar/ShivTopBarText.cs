/*
 * Lays out a string as a row of UI Images cut from one glyph sheet. Create builds the host
 * RectTransform. SetText loads the sheet and its JSON description once for all instances, sums
 * each character's scaled advance to get Width, and then places one pooled Image per drawable
 * glyph along a pen that starts at minus Width times alignment. SetStyle and SetOutline change the
 * look and re-apply it to the existing images. ShivTopBarLogic.GlyphSource picks which of the
 * pulp, oracle or symbol sets supplies each character.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.TopBar
{
    /// <summary>
    /// Text drawn from the glyph atlas (<see cref="ShivTopBarLogic.ParseGlyphSet"/>): each glyph is a
    /// fixed-height cell cut from the shared sheet and spaced by its own advance. Every layout value
    /// scales by size / atlasSize.
    /// </summary>
    public sealed class ShivTopBarText : MonoBehaviour
    {
        /// <summary>
        /// width and advance are atlas pixels before scaling; a space has a null sprite but still
        /// moves the pen.
        /// </summary>
        struct Glyph { public Sprite sprite; public float width, advance; }

        static float cellHeight = 84f; // refined from the atlas JSON.

        /// <summary>
        /// The layout scale is size / atlasSize, so a size of 32 halves every atlas pixel value.
        /// </summary>
        const float atlasSize = 64f;
        const float inset     = 4f;   // horizontal padding

        /// <summary>
        /// These are shared by every instance and filled once by Load; pulpGlyphs being non-null
        /// marks the atlas as loaded.
        /// </summary>
        static Dictionary<char, Glyph> pulpGlyphs, oracleGlyphs, symbolGlyphs;

        /// <summary>
        /// Pooled glyph images are reused by position, and SetText hides any beyond the glyphs it
        /// draws.
        /// </summary>
        readonly List<Image> images = new List<Image>();
        bool pulp;
        float size, alignment;
        Color color;
        string shown;         // last laid-out text; SetText no-ops on repeats
        Color outlineColor;
        float outlineDistance;

        public float Width { get; private set; }

        /// <param name="alignment">0 = left edge pinned at the transform's origin, 1 = right edge,
        /// 0.5 = centred.</param>
        public static ShivTopBarText Create(Transform parent, string name, bool pulp, float size, Color color, float alignment)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = Vector2.zero;

            var text = rect.gameObject.AddComponent<ShivTopBarText>();
            text.pulp = pulp;
            text.size = size;
            text.color = color;
            text.alignment = alignment;
            return text;
        }

        // An Outline on each glyph image; glyphs created later pick it up as well.
        public void SetOutline(Color newColor, float distance)
        {
            outlineColor = newColor;
            outlineDistance = distance;
            for (int i = 0; i < images.Count; i++) ApplyOutline(images[i]);
        }

        void ApplyOutline(Image image)
        {
            var effect = image.GetComponent<Outline>();
            // A zero or negative distance disables an existing Outline instead of removing it, so
            // raising the distance later re-enables the same component.
            if (outlineDistance <= 0f) { if (effect != null) effect.enabled = false; return; }

            if (effect == null) effect = image.gameObject.AddComponent<Outline>();
            effect.enabled = true;
            effect.effectColor = outlineColor;
            effect.effectDistance = new Vector2(outlineDistance, -outlineDistance);
        }

        public void SetStyle(float newSize, Color newColor)
        {
            if (newSize == size && newColor == color) return;
            size = newSize;
            color = newColor;

            var text = shown;
            // Clearing shown gets past SetText's repeat check, so the same text is laid out again
            // with the new size and colour.
            shown = null;
            if (text != null) SetText(text);
        }

        public void SetText(string text)
        {
            if (text == shown) return;
            shown = text;

            if (!Load()) return;

            float scale = size / atlasSize;

            float total = 0f;
            for (int i = 0; i < text.Length; i++) total += Advance(text[i]) * scale;

            Width = total;
            // For example, a total of 100 with alignment 0.5 starts the pen at -50, which centres
            // the text on the origin; alignment 1 starts it at -100, so the right edge ends at 0.
            float pen = -total * alignment;

            int index = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Characters without a sprite, such as a space or one found in no set, draw
                // nothing but still advance the pen below.
                if (Find(text[i], out var glyph) && glyph.sprite != null)
                {
                    Image image;
                    if (index < images.Count) { image = images[index]; }
                    else
                    {
                        var rect = new GameObject("Glyph", typeof(RectTransform)).GetComponent<RectTransform>();
                        rect.SetParent(transform, false);
                        rect.pivot = new Vector2(0f, 0.5f);
                        image = rect.gameObject.AddComponent<Image>();
                        image.raycastTarget = false;
                        ApplyOutline(image);
                        images.Add(image);
                    }

                    index++;
                    image.gameObject.SetActive(true);

                    image.sprite = glyph.sprite;
                    image.color = color;

                    var glyphRect = image.rectTransform;
                    glyphRect.sizeDelta = new Vector2(glyph.width, cellHeight) * scale;

                    // With the pivot at the left edge, this puts the glyph's left side at the pen,
                    // shifted left by the scaled inset.
                    glyphRect.anchoredPosition = new Vector2(pen - (inset * scale), 0f);
                }

                pen += Advance(text[i]) * scale;
            }

            for (int i = index; i < images.Count; i++) images[i].gameObject.SetActive(false);
        }

        bool Find(char c, out Glyph glyph)
        {
            // This relies on Load having filled all three sets; SetText calls Load before any Find
            // or Advance.
            switch (ShivTopBarLogic.GlyphSource(c, pulp, pulpGlyphs.Keys, oracleGlyphs.Keys, symbolGlyphs.Keys))
            {
                case GlyphFont.Pulp:   return pulpGlyphs.TryGetValue(c, out glyph);
                case GlyphFont.Oracle: return oracleGlyphs.TryGetValue(c, out glyph);
                case GlyphFont.Symbol: return symbolGlyphs.TryGetValue(c, out glyph);
                default:               glyph = default(Glyph); return false;
            }
        }

        float Advance(char c)
        {
            if (Find(c, out var glyph)) return glyph.advance;
            // Characters found in no set take the pulp space's advance, or 16 atlas pixels when
            // pulp has no space, so Width still counts them.
            return pulpGlyphs.TryGetValue(' ', out var blank) ? blank.advance : 16f;
        }

        static bool Load()
        {
            if (pulpGlyphs != null) return true;

            var sheet = ShivHudSprites.Load("shiv_topbar_glyphs.png");
            var json = ReadResource("shiv_topbar_glyphs.json");
            if (sheet == null || json == null) return false;

            // This is read before ParseSet because every glyph rect uses cellHeight; the current
            // value is kept when the key is absent.
            cellHeight = ShivTopBarLogic.ParseJsonNumber(json, "cellHeight", cellHeight);

            pulpGlyphs = ParseSet(json, "pulp",   sheet.texture);
            oracleGlyphs = ParseSet(json, "oracle", sheet.texture);
            symbolGlyphs = ParseSet(json, "symbol", sheet.texture);

            // An empty set is only logged: the atlas still counts as loaded, and later calls do
            // not retry.
            if (pulpGlyphs.Count == 0 || oracleGlyphs.Count == 0)
                Debug.LogError("[Shiv Top Bar] Glyph atlas parsed empty (pulp " + pulpGlyphs.Count
                               + ", oracle " + oracleGlyphs.Count + ").");
            return true;
        }

        static Dictionary<char, Glyph> ParseSet(string json, string set, Texture2D texture)
        {
            var glyphs = new Dictionary<char, Glyph>();
            foreach (var entry in ShivTopBarLogic.ParseGlyphSet(json, set))
            {
                // cell holds x, y, width and advance in atlas pixels. For example, a cell at y 0
                // on a 512-pixel-high sheet with cellHeight 84 becomes Rect y 428.
                var cell = entry.Value;
                // Y flips: the description puts the origin at the sheet's top-left,
                // Rect at the bottom-left; every cell is the same height.
                var sprite = entry.Key == ' '
                    ? null
                    : Sprite.Create(
                        texture,
                        new Rect(cell[0], texture.height - cell[1] - cellHeight, cell[2], cellHeight),
                        // Pivot: left edge, vertically centred.
                        new Vector2(0f, 0.5f));

                glyphs[entry.Key] = new Glyph { sprite = sprite, width = cell[2], advance = cell[3] };
            }
            return glyphs;
        }

        static string ReadResource(string file)
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Takes the first manifest resource whose name ends in file; when nothing matches
                // it returns null, which makes Load fail.
                if (!name.EndsWith(file)) continue;
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(name))) return reader.ReadToEnd();
            }
            return null;
        }
    }
}
