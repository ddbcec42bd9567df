/*
 * Builds and drives a four-button ability row on the RoR2 HUD that follows one character body.
 * Create finds that HUD's mainContainer, adds a host object carrying this component and calls
 * Build, which lays out one Slot of stacked UI images per skill. Each LateUpdate then reads the
 * skills' stock and cooldown to set the radial veil, countdown digits, fades and multi-stock
 * charge bar, and reapplies the configured scale. When the key map setting is on, the game's own
 * skill icons are hidden through CanvasGroup alpha, and OnDestroy restores them. Sprites, the font
 * and the scale setting are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using ExtraSkillSlots;
using ShivMod.Modules;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components {
    public sealed class ShivAbilityBarHud : MonoBehaviour {
        private const float buttonSize = 120f; // Deadlock's 1080p ability size
        /// <summary>
        /// Step is smaller than the 120-unit button size, so neighbouring buttons overlap by 10
        /// units before scaling.
        /// </summary>
        private const float buttonStep = 110f;
        private const float bottomMargin = 10f;
        private const float innerRaise = 20f; // middle pair keeps Deadlock's raised profile
        private const float keyTabSize = 24f;
        /// <summary>
        /// The charge bar sits on top of each button; its width is 60% of buttonSize, 72 units.
        /// </summary>
        private const float chargeBarHeight = 10f;

        /// <summary>
        /// Shared by all instances and filled lazily: the font and setting on the first Create, and
        /// each sprite on the first LoadSprite for its file name.
        /// </summary>
        private static Font font;
        private static ConfigEntry<float> barScale;
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        /// <summary>
        /// Bottom-centre parent of the four slots; scaling it scales the whole bar around that
        /// pivot.
        /// </summary>
        private RectTransform row;
        /// <summary>
        /// Only checked for liveness: once it is destroyed the bar destroys itself.
        /// </summary>
        private ShivDeadlockMovement movement;
        private CharacterBody body;
        /// <summary>
        /// Set once at least one vanilla icon has been hidden, so the reflection search stops
        /// running each frame.
        /// </summary>
        private bool vanillaHidden;
        /// <summary>
        /// Left-to-right order, matching the skill array in Build.
        /// </summary>
        private readonly List<Slot> slots = new List<Slot>();

        /// <summary>
        /// Returns null when no HUD targets the body or that HUD has no mainContainer, so no bar is
        /// made in that case.
        /// </summary>
        public static ShivAbilityBarHud Create(ShivDeadlockMovement owner, CharacterBody body) {
            if (font == null) {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            if (barScale == null) {
                barScale = Config.MyConfig.Bind("Shiv HUD", "Ability bar scale", 0.8f,
                    "Size of the Deadlock ability row (1 = Deadlock's 1080p size, 120 px buttons). Updates live.");
            }

            // Hang off the mainContainer of the HUD that follows this body, not the HUD root.
            RectTransform container = null;
            // There is no break: if several HUDs target the same body, the last one in the list
            // wins.
            foreach (HUD hud in HUD.readOnlyInstanceList) {
                if (hud != null && hud.targetBodyObject == body.gameObject && hud.mainContainer != null) {
                    container = hud.mainContainer.transform as RectTransform;
                }
            }
            if (container == null) {
                return null;
            }

            GameObject host = new GameObject("Shiv ability bar HUD", typeof(RectTransform));
            RectTransform root = host.GetComponent<RectTransform>();
            root.SetParent(container, false);
            // The host fills the container, so the row's bottom-centre anchor lands at the
            // container's bottom centre.
            Stretch(root, 0f);

            ShivAbilityBarHud hudBar = host.AddComponent<ShivAbilityBarHud>();
            // movement and body must be set before Build, which reads body.skillLocator.
            hudBar.movement = owner;
            hudBar.body = body;
            hudBar.Build();
            return hudBar;
        }

        private static Sprite LoadSprite(string file) {
            // A destroyed sprite compares equal to null under Unity's rules, so it is rebuilt
            // instead of returned.
            if (sprites.TryGetValue(file, out Sprite cached) && cached != null) {
                return cached;
            }
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resource = null;
            // Matches by suffix because manifest names carry a namespace prefix; if several names
            // end with file, the last one wins.
            foreach (string name in assembly.GetManifestResourceNames()) {
                if (name.EndsWith(file)) {
                    resource = name;
                }
            }
            if (resource == null) {
                // A missing resource is not cached, so each later call repeats the search; the
                // null sprite is passed on to Image as is.
                return null;
            }
            byte[] png;
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resource)) {
                using (System.IO.MemoryStream buffer = new System.IO.MemoryStream()) {
                    stream.CopyTo(buffer);
                    png = buffer.ToArray();
                }
            }
            // LoadImage replaces the 2x2 placeholder size with the PNG's own dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(texture, png);
            texture.wrapMode = TextureWrapMode.Clamp;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprites[file] = sprite;
            return sprite;
        }

        private void Build() {
            SkillLocator locator = body.skillLocator;
            ExtraSkillLocator extraLocator = body.GetComponent<ExtraSkillLocator>();
            // Order left to right: secondary, utility, the extra slot's second skill, special.
            GenericSkill[] skills = {
                locator.secondary,
                locator.utility,
                extraLocator != null ? extraLocator.extraSecond : null,
                locator.special,
            };
            // Defaults are used when mappedKeys is null; otherwise mappedKeys must hold at least
            // four entries, read in the same order as skills.
            string[] labels = { "1", "2", "3", "4" };
            if (ShivDeadlockMovement.mappedKeys != null) {
                for (int i = 0; i < 4; i++) {
                    labels[i] = KeyLabel(ShivDeadlockMovement.mappedKeys[i].Value);
                }
            }

            row = MakeRect(transform, "Row", Vector2.zero);
            row.pivot = row.anchorMax = row.anchorMin = new Vector2(0.5f, 0f);
            row.anchoredPosition = Vector2.zero;
            // The same clamp runs in LateUpdateTimed, keeping the scale within 0.3 to 2.
            row.localScale = Vector3.one * Mathf.Clamp(barScale.Value, 0.3f, 2f);

            // Traced: x = (i - 1.5) * 110 gives -165, -55, 55, 165, and y = offset + 60 gives 70,
            // 90, 90, 70, so the two middle buttons sit 20 units higher.
            float[] offsets = { bottomMargin, innerRaise + bottomMargin, innerRaise + bottomMargin, bottomMargin };
            for (int i = 0; i < 4; i++) {
                slots.Add(BuildSlot(skills[i], labels[i], glyphNames[i],
                    new Vector2((i - 1.5f) * buttonStep, offsets[i] + 60f)));
            }
        }

        /// <summary>
        /// Mouse buttons and paired modifiers get short names; digit keys drop the Alpha prefix
        /// (Alpha3 gives "3"), and every other key is its upper-cased enum name, so Space gives
        /// "SPACE".
        /// </summary>
        internal static string KeyLabel(KeyCode key) {
            switch (key) {
                case KeyCode.Mouse0: return "M1";
                case KeyCode.Mouse1: return "M2";
                case KeyCode.Mouse2: return "M3";
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return "SHIFT";
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return "CTRL";
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt: return "ALT";
            }
            string text = key.ToString();
            return text.StartsWith("Alpha") ? text.Substring(5) : text.ToUpperInvariant();
        }

        private Slot BuildSlot(GenericSkill skill, string key, string glyphName, Vector2 position) {
            // Sibling order sets draw order: frame, ring, cooldown veil, glyph, digits, key tab
            // and charge bar are added bottom to top.
            RectTransform rect = MakeRect(row, "Ability " + key, new Vector2(buttonSize, buttonSize));
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchoredPosition = position;

            // skill is null when the body has no ExtraSkillLocator; LateUpdateTimed then hides the
            // whole slot.
            Slot slot = new Slot { skill = skill };

            // Solid tile in the keycap tone.
            slot.frame = MakeImage(rect, "Frame", LoadSprite("ability_frame_passive_3_psd.png"), keybindBG);

            // Filigree ring in the keycap tone at 80% opacity.
            slot.ring = MakeImage(rect, "Ring", LoadSprite("ability_frame_passive_1_psd.png"), RingColor());

            // Cooldown veil: a radial fill over the tile, emptying as the cooldown runs out.
            slot.cooldown = MakeImage(rect, "Cooldown",
                LoadSprite("ability_frame_passive_0_psd.png"),
                new Color(offBlack.r, offBlack.g, offBlack.b, 0.837f));
            // Filled from the top and counter-clockwise; LateUpdateTimed sets fillAmount to the
            // remaining fraction, so the veil shrinks as the cooldown runs out.
            slot.cooldown.type = Image.Type.Filled;
            slot.cooldown.fillMethod = Image.FillMethod.Radial360;
            slot.cooldown.fillOrigin = (int)Image.Origin360.Top;
            slot.cooldown.fillClockwise = false;

            slot.glyph = MakeImage(rect, "Glyph", LoadSprite(glyphName), new Color(offBlack.r, offBlack.g, offBlack.b, 0.95f));
            slot.glyph.preserveAspect = true;
            RectTransform glyphRect = slot.glyph.rectTransform;
            glyphRect.anchorMax = glyphRect.anchorMin = new Vector2(0.5f, 0.5f);
            // A 56.4-unit square centred on the button and nudged 1.5 units down; preserveAspect
            // keeps the glyph's proportions inside it.
            glyphRect.sizeDelta = new Vector2(56.4f, 56.4f);
            glyphRect.anchoredPosition = new Vector2(0f, -1.5f);

            slot.cooldownText = ShivDeadlockDigits.Create(rect, "Cooldown timer",
                32f, true, Color.white, 0.5f);

            // Keybinding tab at the bottom edge of the ability icon.
            RectTransform tabRect = MakeImage(rect, "Key tab", null, keybindBG).rectTransform;
            Text keyText = MakeText(tabRect, key, 15, TextAnchor.MiddleCenter, offBlack);
            keyText.fontStyle = FontStyle.Bold;
            // The tab's label is drawn without the outline MakeText adds; Destroy takes effect at
            // the end of the frame.
            UnityEngine.Object.Destroy(keyText.GetComponent<Outline>());
            Stretch(keyText.rectTransform, 0f);
            tabRect.pivot = tabRect.anchorMax = tabRect.anchorMin = new Vector2(0.5f, 0f);
            // Tab width grows with the label: at least 24, otherwise the text width plus 4 units
            // of padding on each side.
            tabRect.sizeDelta = new Vector2(Mathf.Max(keyTabSize, keyText.preferredWidth + 8f), keyTabSize);
            // With a bottom pivot at -3, the tab's lower edge sits 3 units below the button and
            // the tab overlaps its bottom strip.
            tabRect.anchoredPosition = new Vector2(0f, -3f);

            // Charge bar above the ability icon: black ground with stage dividers, a purple
            // band for the stage that is recharging and a bright fill for ready stages.
            // Shown only for skills with more than one stock.
            slot.chargeBar = MakeRect(rect, "Charges", new Vector2(buttonSize * 0.6f, chargeBarHeight));
            slot.chargeBar.pivot = slot.chargeBar.anchorMax = slot.chargeBar.anchorMin = new Vector2(0.5f, 0f);
            // The bar's bottom edge sits at y = 120, the button's top edge.
            slot.chargeBar.anchoredPosition = new Vector2(0f, buttonSize);
            Image ground = slot.chargeBar.gameObject.AddComponent<Image>(); // black ground peeking through as dividers
            ground.color = Color.black;
            ground.raycastTarget = false;
            // MakeBar insets each layer by 1 unit, so a 1-unit border of the black ground shows
            // around them; later layers draw over earlier ones.
            MakeBar(slot.chargeBar, "Empty", new Color(0f, 0f, 0f, 0.53f));
            slot.chargeProgress = MakeBar(slot.chargeBar, "Recharging", new Color32(139, 124, 167, 255));
            slot.chargeFill = MakeBar(slot.chargeBar, "Ready", new Color32(245, 245, 245, 255));
            // Stays hidden until UpdateCharges sees a maxStock above 1.
            slot.chargeBar.gameObject.SetActive(false);

            return slot;
        }

        // Keycap tone for the frame and key tab; the ring uses it at 80% opacity.
        private static readonly Color keybindBG = new Color32(232, 228, 234, 255);
        private static readonly Color offBlack = new Color32(16, 19, 13, 255);
        private static readonly Color offWhite = new Color32(255, 239, 215, 255);
        /// <summary>
        /// Rebuilt from keybindBG on each call; LateUpdateTimed uses it to restore the ring after a
        /// cooldown.
        /// </summary>
        private static Color RingColor() {
            return new Color(keybindBG.r, keybindBG.g, keybindBG.b, 0.8f);
        }

        /// <summary>
        /// Indexed by slot position, matching the skill order in Build.
        /// </summary>
        private static readonly string[] glyphNames = {
            "shiv_toss_psd.png",
            "shiv_flash_psd.png",
            "shiv_bloodletting_psd.png",
            "shiv_killing_blow_psd.png",
        };

        /// <summary>
        /// Stretched to fill the parent and excluded from pointer raycasts.
        /// </summary>
        private static Image MakeImage(Transform parent, string name, Sprite sprite, Color color) {
            RectTransform rect = MakeRect(parent, name, Vector2.zero);
            Stretch(rect, 0f);
            Image image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        private static Image MakeBar(RectTransform bar, string name, Color color) {
            Image image = MakeImage(bar, name, null, color);
            Stretch(image.rectTransform, 1f);
            return image;
        }

        /// <summary>
        /// stages is maxStock, and the bar only shows for two or more. The ready fill spans 0 to
        /// stock/stages, and the recharge band continues from there by the refill fraction of one
        /// stage.
        /// </summary>
        private static void UpdateCharges(Slot slot, bool coolingDown) {
            int stages = slot.skill.maxStock;
            slot.chargeBar.gameObject.SetActive(stages > 1);
            if (stages <= 1) {
                return;
            }
            if (slot.canvas == null) {
                slot.canvas = slot.chargeBar.GetComponentInParent<Canvas>();
            }
            // Divider half-width in canvas units, about 0.75 screen pixels at any canvas scale.
            float scaleFactor = slot.canvas != null && slot.canvas.rootCanvas.scaleFactor > 0f
                ? slot.canvas.rootCanvas.scaleFactor : 1f;
            // At a scaleFactor of 0.5 the half-width is 1.5 units; at 2 it would be 0.375, so the
            // 0.5 floor applies.
            float halfWidthUi = Mathf.Max(0.5f, 0.75f / scaleFactor);
            // Dividers are created on demand and kept; when maxStock drops, surplus ones are
            // deactivated rather than destroyed.
            while (slot.dividers.Count < stages - 1) {
                slot.dividers.Add(MakeImage(slot.chargeBar, "Divider", null, Color.black));
            }
            for (int i = 0; i < slot.dividers.Count; i++) {
                slot.dividers[i].gameObject.SetActive(i < stages - 1);
                RectTransform dividerRect = slot.dividers[i].rectTransform;
                // With 3 stages, dividers sit at 1/3 and 2/3 of the bar width.
                float x = (i + 1f) / stages;
                dividerRect.anchorMin = new Vector2(x, 0f);
                dividerRect.anchorMax = new Vector2(x, 1f);
                dividerRect.offsetMin = new Vector2(-halfWidthUi, 0f);
                dividerRect.offsetMax = new Vector2(halfWidthUi, 0f);
            }

            float interval = slot.skill.finalRechargeInterval;
            // Refill is 0 when stock is full or the interval is 0. Example: maxStock 3, stock 1,
            // interval 6, cooldownRemaining 3 gives refill 0.5 and filled 1/3, so white covers 0
            // to 1/3 and purple 1/3 to 0.5.
            float refill = slot.skill.stock < stages && interval > 0f
                ? Mathf.Clamp01(1f - slot.skill.cooldownRemaining / interval) : 0f;
            float filled = (float)slot.skill.stock / stages;
            // Only anchorMax changes; anchorMin stays at 0 from Stretch, and the 1-unit insets
            // stay in place.
            slot.chargeFill.rectTransform.anchorMax = new Vector2(filled, 1f);
            RectTransform progressRect = slot.chargeProgress.rectTransform;
            progressRect.anchorMin = new Vector2(filled, 0f);
            progressRect.anchorMax = new Vector2(Mathf.Min(1f, filled + refill / stages), 1f);

            // Fade the whole bar while its ability cools down.
            foreach (Image image in slot.chargeBar.GetComponentsInChildren<Image>(true)) {
                image.canvasRenderer.SetAlpha(coolingDown ? 0.4f : 1f);
            }
        }

        private static RectTransform MakeRect(Transform parent, string name, Vector2 size) {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.sizeDelta = size;
            return rect;
        }

        private static void Stretch(RectTransform rect, float inset) {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// Adds an 80%-black Outline; callers that want plain text remove it.
        /// </summary>
        private static Text MakeText(Transform parent, string value, int size, TextAnchor anchor, Color color) {
            RectTransform rect = MakeRect(parent, "Text", Vector2.zero);
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = font;
            text.text = value;
            text.fontSize = size;
            text.alignment = anchor;
            text.color = color;
            text.raycastTarget = false;
            Outline outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.8f);
            return text;
        }

        private void LateUpdate() {
            // The scope is disposed at the end of the using block, so timing ends even if the body
            // throws.
            using (ShivPerf.Scope scope = ShivPerf.Time("ability hud")) {
                LateUpdateTimed();
            }
        }

        private void LateUpdateTimed() {
            // Unity's null check is true for destroyed objects, so the bar removes itself once the
            // body or movement component goes away.
            if (movement == null || body == null) {
                Destroy(gameObject);
                return;
            }
            // Re-read every frame so changes to the setting apply live.
            row.localScale = Vector3.one * Mathf.Clamp(barScale.Value, 0.3f, 2f);
            foreach (Slot slot in slots) {
                if (slot.skill == null) {
                    // frame's parent is the slot's own rect, so this hides the whole button, key
                    // tab and charge bar.
                    slot.frame.transform.parent.gameObject.SetActive(false);
                    continue;
                }
                float interval = slot.skill.finalRechargeInterval;
                // Cooling counts only when no stock is left; a multi-stock skill with a charge
                // remaining shows as ready, and its recharge appears on the charge bar.
                bool cooling = slot.skill.stock < 1 && interval > 0f;
                float remaining = slot.skill.cooldownRemaining;
                slot.cooldown.fillAmount = cooling ? Mathf.Clamp01(remaining / interval) : 0f;
                // CeilToInt rounds up, so 2.1 seconds left shows "3", and the digits clear only
                // once stock returns.
                slot.cooldownText.SetText(cooling ? Mathf.CeilToInt(remaining).ToString() : "");
                // Nearly empty while cooling down, full once ready.
                slot.frame.canvasRenderer.SetAlpha(cooling ? 0.05f : 1f);
                slot.ring.color = cooling ? Color.black : RingColor();
                slot.glyph.canvasRenderer.SetAlpha(cooling ? 0.6f : 1f);
                UpdateCharges(slot, cooling);
            }
            // With the Deadlock key map on, hide the vanilla skill icons once.
            if (ShivDeadlockMovement.deadlockKeyMap != null && ShivDeadlockMovement.deadlockKeyMap.Value && !vanillaHidden) {
                HideVanillaIcons();
            }
        }

        // Hides only the vanilla icons' visuals; the skills themselves keep running.
        private readonly List<CanvasGroup> hiddenIcons = new List<CanvasGroup>();
        /// <summary>
        /// Gathers the HUD's skillIcons plus every instance field of type SkillIcon, found by
        /// reflection on any component whose type name is ExtraSkillSlots.ExtraHud. It then zeroes
        /// each icon's CanvasGroup alpha, adding a group where none exists.
        /// </summary>
        private void HideVanillaIcons() {
            foreach (HUD hud in HUD.readOnlyInstanceList) {
                if (hud == null || hud.targetBodyObject != body.gameObject) {
                    continue;
                }
                List<Component> roots = new List<Component>();
                if (hud.skillIcons != null) {
                    roots.AddRange(hud.skillIcons);
                }
                foreach (MonoBehaviour mb in hud.GetComponents<MonoBehaviour>()) {
                    if (mb == null || mb.GetType().FullName != "ExtraSkillSlots.ExtraHud") {
                        continue;
                    }
                    foreach (FieldInfo field in mb.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                        if (field.FieldType == typeof(SkillIcon)) {
                            roots.Add((Component)field.GetValue(mb));
                        }
                    }
                }
                foreach (Component icon in roots) {
                    if (icon == null) {
                        continue;
                    }
                    // A zero group alpha hides the icon and all its children; each group is
                    // recorded so OnDestroy can restore it.
                    CanvasGroup group = icon.GetComponent<CanvasGroup>() ?? icon.gameObject.AddComponent<CanvasGroup>();
                    group.alpha = 0f;
                    hiddenIcons.Add(group);
                }
                // The count accumulates across HUDs, so the flag turns true once any matching HUD
                // yielded an icon.
                vanillaHidden = hiddenIcons.Count > 0;
            }
        }

        /// <summary>
        /// Groups destroyed in the meantime are skipped.
        /// </summary>
        private void OnDestroy() {
            foreach (CanvasGroup group in hiddenIcons) {
                if (group != null) {
                    group.alpha = 1f;
                }
            }
        }

        /// <summary>
        /// Per-button references built by BuildSlot and updated each frame; canvas is looked up
        /// once in UpdateCharges and then cached.
        /// </summary>
        private sealed class Slot {
            public GenericSkill skill;
            public Image frame;
            public Image ring;
            public Image glyph;
            public Image cooldown;
            public Image chargeFill;
            public Image chargeProgress;
            public ShivDeadlockDigits cooldownText;
            public RectTransform chargeBar;
            public Canvas canvas;
            public readonly List<Image> dividers = new List<Image>();
        }
    }
}
