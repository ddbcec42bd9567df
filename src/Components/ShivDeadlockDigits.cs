using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components {
    // Bitmap numerals from a digit sheet with two rows of glyph cells.
    // Drawn as Images so the glyph overlap survives Unity's text path.
    public sealed partial class ShivDeadlockDigits : MonoBehaviour {
        /// <summary>
        /// Glyph order fixes each sprite column and advances index; any character not listed takes
        /// spaceAdvance.
        /// </summary>
        private const string glyphs = "0123456789/.+-";
        private const float atlasFont = 96f;
        /// <summary>
        /// Cell size in sheet pixels, and the padding inside each cell before the glyph.
        /// </summary>
        private const float cellW = 100f, cellH = 130f, cellPad = 18f;
        private const float spaceAdvance = 24f;
        // Per-glyph advance at atlasFont, in the order of glyphs.
        private static readonly float[] advances = {55f, 40f, 48f, 52f, 56f, 56f, 56f, 47f, 55f, 56f, 46f, 31f, 38f, 32f};
        private readonly List<Image> images = new List<Image>();
        private static Sprite[,] sprites;

        private float fontSize;
        private bool outlined;
        private Color color;
        private float alignment;
        private string shown;

        public static ShivDeadlockDigits Create(Transform parent, string name, float fontSize, bool outlined, Color color, float alignment) {
            var holder = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            holder.SetParent(parent, false);
            holder.sizeDelta = Vector2.zero;
            var digits = holder.gameObject.AddComponent<ShivDeadlockDigits>();
            digits.fontSize = fontSize;
            digits.outlined = outlined;
            digits.color = color;
            digits.alignment = alignment;
            return digits;
        }

        private static void LoadSprites() {
            if (sprites != null) return;
            var sheet = ShivHudSprites.Load("shiv_hp_digits.png");
            if (sheet == null) return;
            var texture = sheet.texture;
            sprites = new Sprite[2, glyphs.Length];
            // Two rows of tiles: t = 0 is the sheet's top row, t = 1 the row below.
            for (int t = 0; t < 2; t++) {
                for (int g = 0; g < glyphs.Length; g++) {
                    // Unity UV rows count from the bottom, so tile t (top first) reads rows from the bottom.
                    sprites[t, g] = Sprite.Create(texture,
                        new Rect(g * cellW, texture.height - (t + 1) * cellH, cellW, cellH),
                        new Vector2(0f, 0.5f));
                }
            }
        }

        public static float Measure(string text, float size) {
            float width = 0f;
            foreach (char c in text) {
                int index = glyphs.IndexOf(c);
                // Advances are at the 96 size; at size 48 a "0" adds 27.5.
                width += (index >= 0 ? advances[index] : spaceAdvance) * size / atlasFont;
            }
            return width;
        }

        public void SetStyle(float size, Color tint) {
            // Unchanged style skips the rebuild.
            if (size == fontSize && tint == color) return;
            fontSize = size;
            color = tint;
            var current = shown;
            // Cleared so SetText sees the text as new and redraws it.
            shown = null;
            if (current != null) SetText(current);
        }
    }
}
