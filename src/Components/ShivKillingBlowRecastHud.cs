/*
 * Shows a Killing Blow re-cast timer on the owning player's HUD as the words KILLING BLOW drawn
 * twice: a grey row beneath, and a tinted row above it inside a mask that narrows as the window
 * runs out. Each Update checks authority and the HUD setting and builds the UI once this body's
 * HUD exists. It then reads RecastActive and RecastRemaining from the
 * ShivKillingBlowRecastController on the same object. While the window is open the letters jitter
 * by a pixel, and the whole row fades in or out through a CanvasGroup. Destroying the component
 * removes the UI and the sprites it created.
 */
using ShivMod.Survivors.Shiv.SkillStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>The Killing Blow re-cast window counter, drawn as letters that drain as the window closes.</summary>
    public class ShivKillingBlowRecastHud : MonoBehaviour
    {
        private const string text = "KILLING BLOW";
        private const string glyphs = "KILNGBOW";
        private static readonly Color shivColor = new Color(0.8980392f, 0.16470589f, 0.40784314f);
        private static readonly Color drained = new Color(0.16f, 0.16f, 0.17f, 0.85f);
        /// <summary>
        /// Per-glyph horizontal advance in sprite-sheet pixels, in the same order as glyphs.
        /// </summary>
        private static readonly float[] advance = { 57, 27, 48, 60, 54, 58, 57, 80 };  // K I L N G B O W

        private const float spaceAdvance = 21f;   // the " " in KILLING BLOW
        /// <summary>
        /// Build divides this by 96 to get the scale applied to sheet pixels.
        /// </summary>
        private const float letterSize = 34f;
        private const float spacing = 2f;

        /// <summary>
        /// Height of the row above the bottom centre of the HUD container.
        /// </summary>
        private const float rowY = 215f;

        private CharacterBody body;
        private ShivKillingBlowRecastController recast;
        private RectTransform root;
        private UnityEngine.CanvasGroup group;
        private RectTransform fillMask;
        private Image[] letters, washed;
        private Vector2[] letterHome;
        /// <summary>
        /// Largest RecastRemaining seen while the window is open, used as the full length so the
        /// fill fraction falls from 1 to 0.
        /// </summary>
        private float windowLength;
        private float shownAlpha;
        private float labelWidth;

        void Awake() => body = GetComponent<CharacterBody>();

        private void Update()
        {
            // Non-authority bodies, or a disabled setting, fade out and never build the UI.
            if (body == null || !body.hasEffectiveAuthority || !ShivHudSettings.UseDeadlockHud)
            { SetAlpha(0f); return; }
            // Build returns false until this body's HUD exists, so construction is retried each
            // frame.
            if (root == null && !Build()) return;
            if (recast == null) recast = GetComponent<ShivKillingBlowRecastController>();
            bool open = recast != null && recast.RecastActive && recast.RecastRemaining > 0f;
            // Example: a window first seen with 3 s left stores 3; at 1.5 s left the fraction is
            // 0.5, the tinted mask covers the left half and the grey letters show on the right.
            // Closing resets windowLength to 0 so the next window measures its own length.
            if (open)
            {
                if (recast.RecastRemaining > windowLength) windowLength = recast.RecastRemaining;
                float fraction = windowLength > 0f ? Mathf.Clamp01(recast.RecastRemaining / windowLength) : 0f;
                fillMask.sizeDelta = new Vector2(labelWidth * fraction, fillMask.sizeDelta.y);
                Jitter();
            }
            else windowLength = 0f;
            // Fades fully in 0.15 seconds of unscaled time, so pause or slow motion does not stall
            // it.
            shownAlpha = Mathf.MoveTowards(shownAlpha, open ? 1f : 0f, Time.unscaledDeltaTime / 0.15f);
            SetAlpha(shownAlpha);
        }

        /// <summary>Only writes the canvas group's alpha when it changes.</summary>
        private void SetAlpha(float alpha) { if (group != null && group.alpha != alpha) group.alpha = alpha; }

        /// <summary>
        /// Nudges each letter by one pixel, stepping every 0.3 seconds, with odd and even letters out of phase.
        /// </summary>
        private void Jitter()
        {
            int step = Mathf.FloorToInt(Time.unscaledTime / 0.3f);
            for (int i = 0; i < letters.Length; i++)
            {
                // The space leaves null entries in both arrays, and this check skips them.
                if (letters[i] == null) continue;
                // pick cycles 0, 1, 2, 3 for right, up, left, up; odd letters run two steps ahead,
                // so horizontally they always move opposite to even letters. Example: step 4 gives
                // even letters (1, 0) and odd letters (-1, 0).
                int pick = (step + (i % 2 == 0 ? 0 : 2)) % 4;
                Vector2 jitter = pick == 1 || pick == 3 ? new Vector2(0, 1) : pick == 0 ? new Vector2(1, 0) : new Vector2(-1, 0);
                letters[i].rectTransform.anchoredPosition = letterHome[i] + jitter;
                washed[i].rectTransform.anchoredPosition = letterHome[i] + jitter;
            }
        }

        private bool Build()
        {
            RectTransform parent = null;
            // Keeps the HUD whose target is this body; if several match, the last in the list
            // wins.
            foreach (RoR2.UI.HUD hud in RoR2.UI.HUD.readOnlyInstanceList)
                if (hud != null && hud.targetBodyObject == body.gameObject && hud.mainContainer != null)
                    parent = hud.mainContainer.transform as RectTransform;
            if (parent == null) return false;

            Sprite sheet = ShivHudSprites.Load("shiv_killingblow_letters.png");
            // A missing sheet disables the component for good, instead of retrying every frame.
            if (sheet == null) { enabled = false; return false; }
            Texture2D texture = sheet.texture;

            root = new GameObject("Shiv Killing Blow recast window", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = new Vector2(0, rowY);

            // Converts sheet pixels to screen units: 34/96 ≈ 0.354.
            float scale = letterSize / 96f;

            // ----- measure the row ------------------------------------------------
            labelWidth = 0f;
            // Sums each character's scaled advance plus spacing, then adds 24 scaled pixels of
            // room, so both rows and the mask span the laid-out letters.
            foreach (char c in text)
                labelWidth += (c == ' ' ? spaceAdvance : advance[glyphs.IndexOf(c)]) * scale + spacing;
            labelWidth += 24f * scale;
            float rowHeight = 130f * scale;
            root.sizeDelta = new Vector2(labelWidth, rowHeight);

            group = root.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            group.interactable = group.blocksRaycasts = false;
            group.alpha = 0f;

            // ----- the drained row (background) -----------------------------------
            var drainedRow = new GameObject("Drained", typeof(RectTransform)).GetComponent<RectTransform>();
            drainedRow.SetParent(root, false);
            drainedRow.anchorMin = drainedRow.anchorMax = new Vector2(0, 0.5f);
            drainedRow.pivot = new Vector2(0, 0.5f);
            drainedRow.anchoredPosition = Vector2.zero;
            drainedRow.sizeDelta = new Vector2(labelWidth, rowHeight);

            // ----- the progress mask ----------------------------------------------
            // Same width as the whole row, so the grey row is the track it drains along.
            fillMask = new GameObject("Recast", typeof(RectTransform)).GetComponent<RectTransform>();
            fillMask.SetParent(root, false);
            fillMask.anchorMin = fillMask.anchorMax = new Vector2(0, 0.5f);
            fillMask.pivot = new Vector2(0, 0.5f);
            fillMask.anchoredPosition = Vector2.zero;
            fillMask.sizeDelta = new Vector2(labelWidth, rowHeight + 4f);
            // RectMask2D clips the tinted letters to the mask's width, which Update shrinks from
            // the right because the pivot is on the left.
            fillMask.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();

            // ----- letters ---------------------------------------------------------
            letters = new Image[text.Length];
            washed = new Image[text.Length];
            letterHome = new Vector2[text.Length];
            float x = 0f;
            Color washColor = Color.Lerp(shivColor, Color.white, 0.2f);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == ' ') { x += spaceAdvance * scale + spacing; continue; }
                int glyph = glyphs.IndexOf(c);
                // Each glyph is a 100×130 cell in the top strip of the sheet at x = index × 100;
                // texture y counts from the bottom, hence height − 130.
                var rect = new Rect(glyph * 100f, texture.height - 130f, 100f, 130f);
                Sprite sprite = Sprite.Create(texture, rect, new Vector2(0, 0.5f));
                // Home is shifted left by 6 scaled pixels; Jitter adds its offset to this
                // position.
                letterHome[i] = new Vector2(x - 6f * scale, 0);
                letters[i] = MakeLetter(drainedRow, "Letter " + c, sprite, drained, scale, letterHome[i]);
                // The tinted copy sits exactly over the grey letter, so the mask edge splits one
                // letter cleanly between the two colours.
                washed[i] = MakeLetter(fillMask, "Letter " + c, sprite, washColor, scale, letterHome[i]);
                x += advance[glyph] * scale + spacing;
            }
            return true;
        }

        private static Image MakeLetter(Transform parent, string name, Sprite sprite, Color color, float scale, Vector2 home)
        {
            Image image = MakeImage(parent, name, sprite, color, new Vector2(100f, 130f) * scale, home);
            RectTransform rect = image.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 0.5f);
            rect.pivot = new Vector2(0, 0.5f);
            rect.anchoredPosition = home;
            return image;
        }

        private static Image MakeImage(Transform parent, string name, Sprite sprite, Color color, Vector2 size, Vector2 position)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            Image image = rect.gameObject.AddComponent<UnityEngine.UI.Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private void OnDestroy()
        {
            // The UI tree lives under the HUD, not under this object, so it has to be destroyed
            // explicitly.
            if (root != null) Object.Destroy(root.gameObject);
            // The per-letter sprites were made at runtime; the coloured copies share them.
            if (letters != null) foreach (Image letter in letters) if (letter != null) Object.Destroy(letter.sprite);
        }
    }
}
