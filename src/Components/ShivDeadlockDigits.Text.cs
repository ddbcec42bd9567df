using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components {
    // Text layout: each glyph is a cell image placed by the glyph advances, the whole line placed
    // by its alignment (0 = left edge at the origin, 1 = right edge, 0.5 = centred).
    public sealed partial class ShivDeadlockDigits {
        /// <summary>
        /// Outlines are tinted dark and keep the text's alpha.
        /// </summary>
        private static readonly Color outlineTint = new Color(0f, 0f, 0f, 1f);

        public void SetText(string text) {
            if (text == null) text = "";
            // Repeats skip the rebuild; SetStyle clears shown to force one.
            if (text == shown) return;
            shown = text;
            LoadSprites();
            if (sprites == null) return;

            float scale = fontSize / atlasFont;
            // Same width as Measure, so callers that lay out by Measure line up with the drawing.
            float start = -Measure(text, fontSize) * alignment;
            int used = 0;
            // Outlined text draws every glyph's outline cell (the sheet's second row) first and
            // the fills (top row) after, so an outline never covers a neighbour's fill where the
            // cells overlap.
            for (int pass = outlined ? 1 : 0; pass >= 0; pass--) {
                float pen = start;
                foreach (char c in text) {
                    int index = glyphs.IndexOf(c);
                    if (index >= 0) {
                        Image image = Glyph(used++);
                        image.sprite = sprites[pass, index];
                        image.color = pass == 1 ? new Color(outlineTint.r, outlineTint.g, outlineTint.b, color.a) : color;
                        RectTransform rect = image.rectTransform;
                        rect.sizeDelta = new Vector2(cellW, cellH) * scale;
                        // The cell's left padding is pulled back so the ink starts at the pen.
                        rect.anchoredPosition = new Vector2(pen - cellPad * scale, 0f);
                    }
                    pen += (index >= 0 ? advances[index] : spaceAdvance) * scale;
                }
            }
            // Spare images are hidden, not destroyed, and reused by later text.
            for (int i = used; i < images.Count; i++) images[i].gameObject.SetActive(false);
        }

        // The i-th glyph image, created on first use. Images keep their creation order as
        // siblings, so outlines laid out first also draw first.
        private Image Glyph(int i) {
            if (i < images.Count) {
                images[i].gameObject.SetActive(true);
                return images[i];
            }
            var rect = new GameObject("Glyph", typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.pivot = new Vector2(0f, 0.5f);
            var image = rect.gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            images.Add(image);
            return image;
        }
    }
}
