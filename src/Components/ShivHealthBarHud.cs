/*
 * Builds and drives a custom health bar for a Shiv body inside the RoR2 HUD. Create finds the HUD
 * that targets the body and adds a stretched host under its main container. Build lays out the
 * layered fill images, the rage meter and the digit labels, and Create then hides the stock health
 * bar through a CanvasGroup alpha. Each LateUpdate reads the health component, eases a shown
 * fraction and a lost-damage trail, maps them onto the fills, and runs the low-health, rage and
 * chat-fitting steps. OnDestroy puts the chat offsets and the stock bar's alpha back and removes
 * the edge overlay, which lives outside the host.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components {
    // Deadlock-style health bar drawn over the HUD that follows the body. The stock
    // health bar is hidden while it lives and shown again when it is destroyed.
    public sealed class ShivHealthBarHud : MonoBehaviour {
        /// <summary>
        /// Centre of the rage meter in the rage group's space, which is already tilted by barTilt.
        /// </summary>
        static readonly Vector2 rageCentre = new Vector2(-44f, 5f);
        static readonly Vector2 rageSize = new Vector2(10f, 180f);
        static readonly Color vivaciousGreen = new Color32(20, 35, 4, 255);
        static readonly Color healthLowFrame = new Color32(204, 52, 10, 255);
        static readonly Color healthLost = new Color32(204, 52, 10, 255);
        static readonly Color pendingDamage = new Color32(232, 127, 61, 255);
        static readonly Color pendingHeal = new Color32(122, 165, 69, 255);
        static readonly Color shieldColor = new Color32(156, 216, 224, 255);
        static readonly Color barrierColor = new Color(200f / 255f, 161f / 255f, 101f / 255f, 0.6f);
        static readonly Color offWhite = new Color32(255, 239, 215, 255);
        static readonly Color lowHealthLabel = new Color32(255, 86, 86, 255);
        static readonly Color shivColor = new Color32(229, 42, 104, 255);
        /// <summary>
        /// Horizontal advance of each rage letter in sheet pixels; BuildRage multiplies each by
        /// textScale and adds a 1.5 gap.
        /// </summary>
        static readonly float[] letterAdvance = { 59f, 57f, 54f, 51f };

        /// <summary>
        /// scale is multiplied by the clamped config value each frame; barX and barY are measured
        /// from the bottom centre of the HUD, and frameW by frameH is the size shared by the frame
        /// and every fill.
        /// </summary>
        const float scale = 1.177f, barX = -467f, barY = 282f, barTilt = 20f, frameW = 68f, frameH = 220f;
        const float openingBottom = 11f / 425f; // first opaque cream row in the frame
        /// <summary>
        /// Thresholds compare against the combined health-plus-shield fraction; alertRearm sits
        /// above lowHealth, so the warning plays again only after recovering to 35%.
        /// </summary>
        const float midHealth = 0.5f, lowHealth = 0.3f, alertRearm = 0.35f;

        // Scale of the whole bar, 1 being the size measured from Deadlock.
        static ConfigEntry<float> barScale;

        public static ShivHealthBarHud Create(CharacterBody body) {
            // Bound on the first Create and reused after that; the value is read every frame, so
            // edits apply live.
            barScale ??= ShivMod.Modules.Config.MyConfig.Bind("Shiv HUD", "Health bar scale", 1f,
                "Size of the Deadlock health bar (1 = the size measured from Deadlock). Updates live.");
            HUD target = null;
            // When several HUDs follow the body, the last matching one that has a main container
            // wins.
            foreach (var hud in HUD.readOnlyInstanceList) {
                if (hud != null && hud.targetBodyObject == body.gameObject && hud.mainContainer) target = hud;
            }
            // Returns null when no HUD follows this body, so callers get no component.
            if (target == null) return null;
            var host = new GameObject("Shiv health bar HUD", typeof(RectTransform));
            var rect = host.GetComponent<RectTransform>();
            // worldPositionStays is false, so Stretch's zero offsets make the host cover the
            // container exactly.
            rect.SetParent(target.mainContainer.transform, false);
            Stretch(rect);
            var barHud = host.AddComponent<ShivHealthBarHud>();
            barHud.body = body;
            barHud.bloodletting = body.GetComponent<ShivBloodlettingController>();
            barHud.rage = body.GetComponent<ShivRageController>();
            // Build runs after the controllers are set; FindChat must come after Build because it
            // collects the graphics under root.
            barHud.Build(target.mainContainer.transform);
            if (target.healthBar) {
                // An alpha of 0 hides the stock bar while it keeps running; OnDestroy sets it back
                // to 1.
                barHud.hiddenVanilla = target.healthBar.GetComponent<CanvasGroup>() ?? target.healthBar.gameObject.AddComponent<CanvasGroup>();
                barHud.hiddenVanilla.alpha = 0f;
            }
            barHud.FindChat(target);
            return barHud;
        }

        static void Stretch(RectTransform rect) {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        CharacterBody body;
        ShivBloodlettingController bloodletting;
        ShivRageController rage;
        RectTransform root, barGroup, rageGroup;
        Image frame, health, deferred, shield, heal, lost, barrier, edge;
        readonly Image[] letters = new Image[4];
        readonly Vector2[] letterHome = new Vector2[4];
        Image rageFill, rageFlash, rageGlow;
        ShivDeadlockDigits current, total, regen;
        /// <summary>
        /// shown starts at -1 so the first frame snaps to the real value; lastRage at -1 stops a
        /// gain flash on the first frame.
        /// </summary>
        float shown = -1f, trail, trailHold, lastDeferred, lastCombined, lastRage = -1f, edgeAlpha, rageFlashAmount;
        bool alertArmed = true;
        /// <summary>
        /// Sentinels that can't match a real value, so the first frame always writes every label.
        /// </summary>
        int shownCurrent = -1, shownMax = -1, shownRegen = int.MinValue;
        CanvasGroup hiddenVanilla;

        const float chatGap = 16f, chatMinWidth = 200f, chatFitInterval = 0.5f;
        /// <summary>
        /// Empty arrays make FitChat and OnDestroy do nothing when FindChat finds no chat box.
        /// </summary>
        RectTransform[] chatRects = new RectTransform[0];
        Vector2[] chatOffsetMax = new Vector2[0];
        RectTransform[] barParts;
        float nextChatFit;

        void Build(Transform hudContainer) {
            // The edge overlay goes on the HUD container, not the host, so root's scale leaves it
            // alone; being the first sibling puts it behind the rest of the HUD.
            edge = MakeImage(hudContainer, "Shiv low health edges", ShivHudSprites.Load("shiv_low_health_edge.png"), new Color(1, 1, 1, 0f), Vector2.zero, Vector2.zero, 0f);
            Stretch(edge.rectTransform);
            edge.transform.SetAsFirstSibling();
            // Anchored at the bottom centre of the HUD, so barX and barY stay fixed from that
            // point on any screen size.
            root = MakeRect(transform, "Health", Vector2.zero);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
            root.anchoredPosition = new Vector2(barX, barY);

            // Backer drawn behind the bar.
            MakeImage(root, "Backer", ShivHudSprites.Load("shiv_hp_backer4.png"), vivaciousGreen, new Vector2(84f, 74f), new Vector2(27.2f, 22.1f), 10f);
            BuildRage();
            barGroup = MakeRect(root, "Bar", Vector2.zero);
            var fill = ShivHudSprites.Load("shiv_hp_hole4.png");
            // Sibling order is draw order. All fills grow from the bottom, so each later, shorter
            // layer leaves the top band of the one beneath it showing; with trail 0.8 and combined
            // 0.6, the band from 0.6 to 0.8 shows the lost colour.
            lost = MakeFill(barGroup, "Lost", fill, healthLost);
            heal = MakeFill(barGroup, "Incoming heal", fill, pendingHeal);
            shield = MakeFill(barGroup, "Shield", fill, shieldColor);
            deferred = MakeFill(barGroup, "Deferred damage", fill, pendingDamage);
            health = MakeFill(barGroup, "Health", ShivHudSprites.Load("shiv_hp_cream4.png"), Color.white);
            barrier = MakeFill(barGroup, "Barrier", fill, barrierColor);
            frame = MakeImage(barGroup, "Frame", ShivHudSprites.Load("shiv_hp_frame4.png"), vivaciousGreen, new Vector2(frameW, frameH), Vector2.zero, barTilt);
            // Regen rate beside its arrow.
            var arrow = MakeImage(barGroup, "Regen arrows", ShivHudSprites.Load("shiv_hp_regen4.png"), new Color(offWhite.r, offWhite.g, offWhite.b, 0.6f), new Vector2(7f, 9f), new Vector2(-51.5f, 87.2f), barTilt);
            arrow.preserveAspect = true;
            regen = MakeDigits(barGroup, "Regen", 10f, false, offWhite, 0f, new Vector2(-46f, 89.5f), barTilt);

            // Current and maximum health.
            current = MakeDigits(root, "Current", 32f, true, Color.white, 0.5f, new Vector2(10.1f, 24.6f), 10f);
            total = MakeDigits(root, "Total", 14f, false, new Color(offWhite.r, offWhite.g, offWhite.b, 0.35f), 0.5f, new Vector2(48.8f, 13f), 13f);
        }

        void BuildRage() {
            rageGroup = MakeRect(root, "Rage", Vector2.zero);
            // The whole group is rotated here, so its children are made with no tilt of their own.
            rageGroup.localEulerAngles = new Vector3(0f, 0f, barTilt);

            // Glow, fill and letter sprites are cut from one sheet.
            var spriteSheet = ShivHudSprites.Load("shiv_rage_hud.png");
            // With no sheet, rageFill stays null, so UpdateRage returns at once and the letters
            // stay null.
            if (spriteSheet == null) return;
            var tex = spriteSheet.texture;
            // Rects are measured down from the top of the texture, since Unity's sprite rects
            // count y from the bottom.
            var glow = Sprite.Create(tex, new Rect(432, tex.height - 320, 64, 320), new Vector2(0.5f, 0.5f));
            var fillSprite = Sprite.Create(tex, new Rect(400, tex.height - 342, 25, 342), new Vector2(0.5f, 0.5f));

            rageGlow = MakeImage(rageGroup, "Glow", glow, new Color(shivColor.r, shivColor.g, shivColor.b, 0f), new Vector2(34f, 210f), rageCentre, 0f);
            MakeImage(rageGroup, "Border", null, new Color32(16, 19, 13, 255), rageSize + new Vector2(3f, 3f), rageCentre, 0f);
            MakeImage(rageGroup, "Empty", null, new Color(0f, 0f, 0f, 0.53f), rageSize, rageCentre, 0f);
            rageFill = MakeImage(rageGroup, "Fill", fillSprite, Color.white, rageSize, rageCentre, 0f);
            rageFlash = MakeImage(rageGroup, "Gain flash", fillSprite, new Color(1f, 1f, 1f, 0f), rageSize, rageCentre, 0f);
            // The flash image sits over the fill with the same fill amount; only its alpha
            // changes.
            foreach (var image in new[] { rageFill, rageFlash }) {
                image.type = Image.Type.Filled;
                image.fillMethod = Image.FillMethod.Vertical;
                image.fillOrigin = (int)Image.OriginVertical.Bottom;
                image.fillAmount = 0f;
            }
            // Three ticks split the meter into quarters; for i = 1 the tick sits at 5 - 90 + 45 =
            // -40.
            for (var i = 1; i < 4; i++) {
                MakeImage(rageGroup, "Tick", null, new Color32(16, 19, 13, 255), new Vector2(rageSize.x, 1.5f), rageCentre + new Vector2(0f, -rageSize.y / 2f + rageSize.y * i / 4f), 0f);
            }

            // The four letters, laid out by their advances and centred under the meter.
            var textScale = 0.14583333f;
            var advance = 0f;
            // Total row width is the sum of each scaled advance plus 1.5; x starts half of that
            // left of the meter centre, moved another 6 to the left.
            foreach (var step in letterAdvance) advance += step * textScale + 1.5f;
            var x = rageCentre.x - 6f - advance / 2f;
            for (var i = 0; i < 4; i++) {
                // Letter i is cut from column i * 100 of the same row of the sheet.
                var letter = Sprite.Create(tex, new Rect(i * 100, tex.height - 260, 100, 130), new Vector2(0.5f, 0.5f));
                letters[i] = MakeImage(rageGroup, "Letter " + "RAGE"[i], letter, offWhite, new Vector2(100f, 130f) * textScale, Vector2.zero, 0f);
                // A left-middle pivot makes anchoredPosition the letter's left edge; home y is 5 -
                // 90 - 10 = -95, just under the meter.
                letters[i].rectTransform.pivot = new Vector2(0f, 0.5f);
                letterHome[i] = new Vector2(x - 18f * textScale, rageCentre.y - rageSize.y / 2f - 10f);
                letters[i].rectTransform.anchoredPosition = letterHome[i];
                x += letterAdvance[i] * textScale + 1.5f;
            }
        }

        static RectTransform MakeRect(Transform parent, string name, Vector2 size) {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false); rect.sizeDelta = size; return rect;
        }

        static Image MakeImage(Transform parent, string name, Sprite sprite, Color color, Vector2 size, Vector2 position, float tilt) {
            var rect = MakeRect(parent, name, size);
            rect.anchoredPosition = position;
            rect.localEulerAngles = new Vector3(0f, 0f, tilt);
            var image = rect.gameObject.AddComponent<Image>();
            // raycastTarget is off so no part of the bar catches pointer events.
            image.sprite = sprite; image.color = color; image.raycastTarget = false;
            return image;
        }

        static Image MakeFill(RectTransform parent, string name, Sprite sprite, Color color) {
            // Every fill shares the frame's size, centre and tilt, so all the layers line up with
            // the frame.
            var image = MakeImage(parent, name, sprite, color, new Vector2(frameW, frameH), Vector2.zero, barTilt);
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Vertical;
            image.fillOrigin = (int)Image.OriginVertical.Bottom;
            image.fillAmount = 0f;
            return image;
        }

        static ShivDeadlockDigits MakeDigits(Transform parent, string name, float size, bool outlined, Color color, float alignment, Vector2 position, float tilt) {
            var digits = ShivDeadlockDigits.Create(parent, name, size, outlined, color, alignment);
            var rect = (RectTransform)digits.transform;
            rect.anchoredPosition = position;
            rect.localEulerAngles = new Vector3(0f, 0f, tilt);
            return digits;
        }

        // One heartbeat cycle: rise to a, dip to b, back to a, then settle to 1.
        static float Vibrate(float t, float a, float b) {
            // t is a phase from 0 to 1; with a = 1.1 and b = 1.05, the scale reaches 1.1 at 0.3,
            // drops to 1.05 at 0.45, is back at 1.1 at 0.5 and returns to 1 at 0.9.
            if (t < 0.3f) return Mathf.Lerp(1f, a, t / 0.3f);
            if (t < 0.45f) return Mathf.Lerp(a, b, (t - 0.3f) / 0.15f);
            if (t < 0.5f) return Mathf.Lerp(b, a, (t - 0.45f) / 0.05f);
            if (t < 0.9f) return Mathf.Lerp(a, 1f, (t - 0.5f) / 0.4f);
            return 1f;
        }

        /// <summary>
        /// Runs the update inside a ShivPerf timing scope labelled "health hud".
        /// </summary>
        void LateUpdate() { using (ShivPerf.Time("health hud")) LateUpdateTimed(); }

        void LateUpdateTimed() {
            // Destroying the host runs OnDestroy, which gives back the stock bar and the chat
            // width.
            if (body == null || body.healthComponent == null) { Destroy(gameObject); return; }
            // The config value is clamped to 0.3–2, so a value of 1 gives a scale of 1.177.
            root.localScale = Vector3.one * scale * Mathf.Clamp(barScale.Value, 0.3f, 2f);
            var hc = body.healthComponent;
            // At least 1, so the divisions below never divide by zero.
            var maximum = Mathf.Max(1f, hc.fullHealth + hc.fullShield);
            var combined = ShivTopBarLogic.HealthFraction(hc.health, hc.shield, hc.fullHealth, hc.fullShield);
            // Unscaled time keeps the animations running while game time is slowed or paused.
            var dt = Time.unscaledDeltaTime;
            var deferredFraction = bloodletting != null
                ? ShivTopBarLogic.PendingFraction(bloodletting.CurrentDeferredDamage, hc.health, hc.fullHealth, hc.fullShield)
                : 0f;

            // Keeps the dark slice pinned on the cream's left edge instead of trailing
            // behind it for a beat, without losing what the frame shows the rest of the
            // time: lost damage still holds on the frame, then settles away.
            var pendingDrop = Mathf.Max(0f, lastDeferred - deferredFraction);
            // How much the deferred and combined fractions fell since last frame.
            var combinedDrop = Mathf.Max(0f, lastCombined - combined);
            lastDeferred = deferredFraction;
            lastCombined = combined;
            // When deferred damage turns into real loss, both drop together and the trail follows
            // at once: deferred 0.2 to 0.1 with combined 0.8 to 0.7 moves the trail from 0.8 to
            // 0.7. A plain hit leaves pendingDrop at 0, so the trail holds.
            if (trail > combined) trail = Mathf.Max(combined, trail - Mathf.Min(pendingDrop, combinedDrop));
            // Drops snap at once; rises ease at 4 times the gap per second, never slower than
            // 0.25/s, so a 0.5 gap starts at 2/s.
            if (shown < 0f || combined < shown) shown = combined;
            else shown = Mathf.MoveTowards(shown, combined, dt * Mathf.Max(0.25f, (combined - shown) * 4f));
            // At or above the trail, the trail resets and waits 0.4 s; below it, after the wait,
            // it slides down at 0.8 per second.
            if (combined >= trail - 0.0005f) { trail = combined; trailHold = 0.4f; }
            else if ((trailHold -= dt) <= 0f) trail = Mathf.MoveTowards(trail, combined, dt * 0.8f);
            // The health-only part, capped by shown so it never runs ahead of the easing; shield
            // sits above it up to shown.
            var hpFraction = Mathf.Clamp01(Mathf.Min(hc.health / maximum, shown));

            // Lost runs to the trail and heal to the true combined value, which shows while shown
            // lags behind during healing; shield runs to shown, deferred to the health part, and
            // the cream to health minus pending damage.
            lost.fillAmount = Fill(trail);
            heal.fillAmount = Fill(combined);
            shield.fillAmount = Fill(shown);
            deferred.fillAmount = Fill(hpFraction);
            health.fillAmount = Fill(hpFraction - deferredFraction);
            barrier.fillAmount = Fill(hc.barrier / maximum);

            // Labels only swap when their value does, since the renderer rebuilds
            // geometry on change.
            var shownHealth = Mathf.CeilToInt(hc.health + hc.shield);
            var shownMaximum = Mathf.CeilToInt(maximum);
            // Kept in tenths so the label changes only at its display precision; 2.46 becomes 25
            // and shows "2.5".
            var regenTenths = Mathf.RoundToInt(body.regen * 10f);
            if (shownHealth != shownCurrent) { shownCurrent = shownHealth; current.SetText(shownHealth.ToString()); }
            if (shownMaximum != shownMax) { shownMax = shownMaximum; total.SetText("/ " + shownMaximum.ToString()); }
            if (regenTenths != shownRegen) { shownRegen = regenTenths; regen.SetText((regenTenths / 10f).ToString("0.0")); }

            UpdateLowHealth(hc, combined, dt);
            UpdateRage(dt);
            // Chat fitting runs at most every half second of real time.
            if (Time.unscaledTime >= nextChatFit) { nextChatFit = Time.unscaledTime + chatFitInterval; FitChat(); }
        }

        // Below 30% the bar beats hard, the frame and numbers turn red, the screen edges
        // light up and a warning plays once; below 50% the bar beats softly.
        void UpdateLowHealth(HealthComponent hc, float combined, float dt) {
            var alive = hc.alive;
            var low = alive && combined < lowHealth;
            var threatened = alive && combined < midHealth;
            var wobble = 1f;
            // Phase runs 0 to 1 over a 0.7 s beat when low and 0.8 s when only threatened.
            if (low) wobble = Vibrate(Time.unscaledTime % 0.7f / 0.7f, 1.1f, 1.05f);
            else if (threatened) wobble = Vibrate(Time.unscaledTime % 0.8f / 0.8f, 1.05f, 1.03f);
            barGroup.localScale = Vector3.one * wobble;
            frame.color = low ? healthLowFrame : vivaciousGreen;
            current.SetStyle(low ? 36f : 32f, low ? lowHealthLabel : Color.white);
            // Fades the edges fully in or out over about a third of a second.
            edgeAlpha = Mathf.MoveTowards(edgeAlpha, low ? 1f : 0f, dt * 3f);
            // The edges pulse with the bar's beat.
            var pulse = low ? (wobble - 1f) / 0.1f : 0f;
            edge.color = new Color(1f, 1f, 1f, edgeAlpha * (0.55f + 0.35f * pulse));
            // The sound plays once, then the alert is disarmed.
            if (low && alertArmed) { alertArmed = false; ShivLowHealthSfx.Play(body.gameObject); }
            // Death disarms it; a living body rearms only at 35% or more, so a revive at low
            // health stays silent until it recovers past that.
            if (!alive || combined >= alertRearm) alertArmed = alive;
        }

        // Rage meter: flashes on every gain and pulses while enraged.
        void UpdateRage(float dt) {
            if (rage == null || rageFill == null) return;
            var fraction = Mathf.Clamp01(rage.RageFraction);
            var enraged = rage.IsEnraged;
            // Only a gain above 0.001 starts a flash, which fades to nothing in 0.25 s.
            if (lastRage >= 0f && fraction > lastRage + 0.001f) rageFlashAmount = 1f;
            lastRage = fraction;
            rageFlashAmount = Mathf.MoveTowards(rageFlashAmount, 0f, dt * 4f);
            // Swings from 0 to 1 and back 1.6 times a second.
            var pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * 1.6f);
            rageFill.fillAmount = fraction;
            rageFill.color = enraged ? Color.Lerp(Color.white, new Color(1f, 0.75f, 0.85f, 1f), pulse) : Color.white;
            rageFlash.fillAmount = fraction;
            rageFlash.color = new Color(1f, 1f, 1f, 0.65f * rageFlashAmount);
            rageGlow.color = new Color(shivColor.r, shivColor.g, shivColor.b, enraged ? 0.45f + 0.45f * pulse : 0.25f * rageFlashAmount);
            // Letters jitter around their home, faster and wider while enraged.
            var period = enraged ? 0.1f : 0.2f;
            var reach = enraged ? 1.5f : 1f;
            for (var i = 0; i < 4; i++) {
                var letter = letters[i];
                if (letter == null) continue;
                // Time/period ping-pongs over 0–2, giving phase 0 to 1 and back, one full cycle
                // every 4 periods; odd letters start half a cycle later, so neighbours move
                // opposite ways.
                var phase = Mathf.PingPong(Time.unscaledTime / period + (i % 2 == 0 ? 0f : 1f), 2f) / 2f;
                // The offset moves from right, through down, to left as the phase rises, and back
                // as it falls.
                var offset = phase < 0.5f
                    ? Vector2.Lerp(new Vector2(reach, 0f), new Vector2(0f, -reach), phase * 2f)
                    : Vector2.Lerp(new Vector2(0f, -reach), new Vector2(-reach, 0f), (phase - 0.5f) * 2f);
                letter.rectTransform.anchoredPosition = letterHome[i] + offset;
                // When not enraged, letters tint toward the Shiv colour by up to 60% as the meter
                // fills.
                letter.color = enraged ? Color.Lerp(shivColor, Color.white, pulse * 0.5f) : Color.Lerp(offWhite, shivColor, fraction * 0.6f);
            }
        }

        // Maps a fraction onto the fill, starting at the frame's first opaque row.
        static float Fill(float fraction) {
            // Tiny fractions give an empty fill; 0.5 gives 11/425 + 0.5 × 414/425, about 0.513.
            return fraction <= 0.0005f ? 0f : openingBottom + Mathf.Clamp01(fraction) * (1f - openingBottom);
        }

        // Remembers the stock chat boxes and the bar's parts, so the chat can be
        // narrowed while the bar overlaps it and restored afterwards.
        void FindChat(HUD target) {
            // Searches inactive children as well, so a hidden chat box is still found.
            var chatBox = target.GetComponentInChildren<ChatBox>(true);
            if (chatBox == null) return;
            var standard = chatBox.standardChatboxRect;
            var expanded = chatBox.expandedChatboxRect;
            // The expanded box is listed only when it is a different rect from the standard one.
            chatRects = expanded != null && expanded != standard
                ? new[] { standard, expanded }
                : new[] { standard };
            // With no standard box, the expanded one is used alone, or nothing.
            if (chatRects[0] == null) chatRects = expanded != null ? new[] { expanded } : new RectTransform[0];
            chatOffsetMax = new Vector2[chatRects.Length];
            // These original right offsets are the baseline for all narrowing and what OnDestroy
            // puts back.
            for (var i = 0; i < chatRects.Length; i++) chatOffsetMax[i] = chatRects[i].offsetMax;
            // Graphics are collected once here, inactive ones included; FitChat skips those not
            // active at the time.
            var graphics = root.GetComponentsInChildren<Graphic>(true);
            barParts = new RectTransform[graphics.Length];
            for (var i = 0; i < graphics.Length; i++) barParts[i] = graphics[i].rectTransform;
        }

        /// <summary>
        /// Reused buffer for GetWorldCorners, shared by the bar and chat measurements.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        void FitChat() {
            if (chatRects.Length == 0 || barParts == null) return;
            // World-space bounds of the bar's active parts: left edge, bottom and top.
            var barLeft = float.MaxValue;
            var barBottom = float.MaxValue;
            var barTop = float.MinValue;
            for (var i = 0; i < barParts.Length; i++) {
                if (barParts[i] == null || !barParts[i].gameObject.activeInHierarchy) continue;
                barParts[i].GetWorldCorners(corners);
                for (var c = 0; c < 4; c++) {
                    barLeft = Mathf.Min(barLeft, corners[c].x);
                    barBottom = Mathf.Min(barBottom, corners[c].y);
                    barTop = Mathf.Max(barTop, corners[c].y);
                }
            }
            // No active part was measured, so the chat is left as it is.
            if (barLeft == float.MaxValue) return;
            for (var i = 0; i < chatRects.Length; i++) {
                var chat = chatRects[i];
                if (chat == null) continue;
                var parent = chat.parent;
                // The parent's world x scale turns world distances into the chat's local offset
                // units.
                var parentScale = parent != null ? parent.lossyScale.x : 1f;
                if (parentScale <= 0f) continue;
                chat.GetWorldCorners(corners);
                // Adds back the current narrowing, so chatRight is the box's original right edge.
                var rightShift = (chatOffsetMax[i].x - chat.offsetMax.x) * parentScale;
                var chatLeft = corners[0].x;
                var chatRight = corners[2].x + rightShift;
                // Only when the bar actually occupies this strip (its bottom inside the
                // box's height), by exactly the overlap with the bar's left edge.
                var overlap = corners[0].y < barTop && corners[1].y > barBottom
                    ? chatRight - (barLeft - chatGap * parentScale)
                    : 0f;
                // Never negative, and never so large that the box drops below 200 local units
                // wide; with chatRight 500, barLeft 480, scale 1, the overlap is 500 - 464 = 36.
                overlap = Mathf.Clamp(overlap, 0f, Mathf.Max(0f, chatRight - chatLeft - chatMinWidth * parentScale));
                var target = chatOffsetMax[i] - new Vector2(overlap / parentScale, 0f);
                // Writes only when the offset moves by more than 0.5 units, which spares needless
                // layout rebuilds.
                if ((chat.offsetMax - target).sqrMagnitude > 0.25f) chat.offsetMax = target;
            }
        }

        void OnDestroy() {
            for (var i = 0; i < chatRects.Length; i++) {
                // Puts back the saved right offsets, undoing any narrowing by FitChat.
                if (chatRects[i] != null) chatRects[i].offsetMax = chatOffsetMax[i];
            }
            if (hiddenVanilla != null) hiddenVanilla.alpha = 1f;
            // The edge is not a child of the host, so it has to be destroyed here on its own.
            if (edge != null) Destroy(edge.gameObject);
        }
    }
}
