using System.Collections.Generic;
using RoR2;
using RoR2.HudOverlay;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components
{
    // Stamina charges as three small circular arcs sitting around the crosshair: a white arc per
    // full charge, a yellow arc filling as the next charge comes back, and a red flash the
    // instant a charge is spent. It finds its owner through HUD.targetBodyObject.
    public sealed class ShivStaminaHud : MonoBehaviour
    {
        const float ringSize = 125f;  // per-charge ring, screen px
        const float arcSpan = 28f;   // degrees: capsule arc + its round caps
        const float arcGap = 5.5f;   // degrees between charge arcs - enough air to read as three separate charges
        // Whole-HUD opacity.
        const float opacity = 0.4f;
        ShivDeadlockMovement movement;

        // On the mainContainer of the HUD that follows the owner's body.
        public static ShivStaminaHud Create(ShivDeadlockMovement owner)
        {
            // Keeps the last matching HUD when several follow the same body; with none, no HUD is
            // built and the caller gets null.
            RectTransform parent = null;
            foreach (var hud in HUD.readOnlyInstanceList)
                if (hud != null && owner != null && hud.targetBodyObject == owner.gameObject && hud.mainContainer != null)
                    parent = hud.mainContainer.transform as RectTransform;
            if (parent == null) return null;
            var go = new GameObject("Shiv stamina HUD", typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = Vector2.zero;
            var staminaHud = go.AddComponent<ShivStaminaHud>();
            staminaHud.movement = owner;
            staminaHud.Build();
            return staminaHud;
        }

        RectTransform shaker;          // parent of the arcs, whose anchoredPosition is the whole-HUD shake
        Image[] fills;                 // bright arc per charge; shows how full that charge is
        Image[] backs;                 // black backing arc per charge, shown behind full and charging arcs
        Image[] drained;               // "that charge just went" flash: a second copy that bursts, drained only

        void Build()
        {
            // One sheet, two slices: x[0,500) ring, x[500,1000) cap-tip dot.
            var sheet = ShivHudSprites.Load("shiv_stamina_rings.png");
            Sprite ringSprite = null, dotSprite = null;
            if (sheet != null)
            {
                // Both slices are cut from the sheet's texture, so they assume a sheet of at least
                // 1000 by 500 px; without the sheet the images get a null sprite.
                ringSprite = Sprite.Create(sheet.texture, new Rect(0f, 0f, 500f, 500f), new Vector2(0.5f, 0.5f));
                dotSprite = Sprite.Create(sheet.texture, new Rect(500f, 0f, 500f, 500f), new Vector2(0.5f, 0.5f));
            }
            shaker = new GameObject("Charges", typeof(RectTransform)).GetComponent<RectTransform>();
            shaker.SetParent(transform, false);
            shaker.sizeDelta = Vector2.zero;
            const int count = 3;
            fills = new Image[count];
            backs = new Image[count];
            drained = new Image[count];
            drainedAge = new float[count];
            for (int i = 0; i < count; i++)
            {
                // The flash arc is spawned FIRST: later siblings draw on top, so the backing and
                // the fill sit over it while the flash grows out from under them.
                drained[i] = Arc(i, ringSprite, new Color(1f, 0f, 0f, 0f), "Drained " + i);
                // The backing uses the cap-tip dot slice, not the ring slice, at the same rotation
                // and fill as the fill arc.
                backs[i] = Arc(i, dotSprite, new Color(0f, 0f, 0f, opacity), "Back " + i);
                fills[i] = Arc(i, ringSprite, new Color(1f, 1f, 1f, opacity), "Charge " + i);
                // Starts each flash well past its one-second life so no red arc shows before the
                // first real spend.
                drainedAge[i] = 99f;
            }
        }

        Image Arc(int index, Sprite sprite, Color color, string name)
        {
            const int count = 3;
            // Centers the three arcs on the top of the ring: offset is 1, 0, -1 for index 0, 1,
            // 2, so with 33.5 degrees per step the centers sit at 33.5, 0 and -33.5 degrees.
            float offset = (count - 1) / 2f - index;
            float center = (arcSpan + arcGap) * offset;
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(shaker, false);
            rt.sizeDelta = new Vector2(ringSize, ringSize);
            // Rotates by half a span past the center because the radial fill starts at the rotated
            // origin and runs one arcSpan from there; index 1 turns by -14 degrees, so its
            // 28-degree arc straddles the middle.
            rt.localEulerAngles = new Vector3(0f, 0f, -(center + arcSpan * 0.5f));
            var image = rt.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Top;
            image.fillClockwise = false;
            // A filled Radial360 image draws only this fraction of the sprite, 28/360 here, which
            // is what turns a full ring sprite into one short arc.
            image.fillAmount = arcSpan / 360f;

            return image;
        }

        // Starts the red backing blink and the short lateral shake for a press with no charges.
        public void NoStamina()
        {
            lastNoStamina = Time.unscaledTime;
        }

        float lastStamina = -1f;       // Sprint charges the previous frame, to spot the ones just spent
        float lastNoStamina = -1f;     // unscaledTime of the last no-charges press (the shake clock)
        float[] drainedAge;            // per charge, seconds since it last went - the flash keys its lifetime off this

        void LateUpdate()
        {
            // Movement owns the lifetime: once it is destroyed, this HUD removes itself on the
            // next frame.
            if (movement == null) { Destroy(gameObject); return; }  // the body is gone
            float stamina = movement.Stamina;
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < fills.Length; i++)
            {
                // One charge per ring: each arc's fill is how full IT is. Full charges are white,
                // the charging one is yellow, an empty one shows nothing. The black backing shows
                // only behind full and charging arcs.
                float fill = Mathf.Clamp01(stamina - i);
                // Treats anything within 0.001 of a whole charge as full, so float drift in
                // Stamina cannot leave a ring stuck one hair short of white.
                bool full = fill >= 0.999f;
                // Only the ring at floor(stamina) can be the charging one; with 1.4 charges, ring
                // 0 is full, ring 1 fills to 0.4 and ring 2 is empty.
                bool isCharging = !full && fill > 0f && i == Mathf.FloorToInt(stamina);
                fills[i].fillAmount = (full ? 1f : isCharging ? fill : 0f) * arcSpan / 360f;
                fills[i].color = full ? new Color(1f, 1f, 1f, opacity) : new Color(charging.r, charging.g, charging.b, opacity);
                backs[i].fillAmount = (full || isCharging) ? arcSpan / 360f : 0f;

                // Drain flash, keyed off the transition: the instant a charge drops from full,
                // its red copy grows outward, holds for half a second, then fades out over the next.
                if (lastStamina >= 0f && lastStamina - i >= 0.999f && stamina - i < 0.999f)
                    drainedAge[i] = 0f;
                drainedAge[i] += dt;
                float age = drainedAge[i];
                const float maxScale = 1.25f;
                // Scale goes 1 to 1.15 over 0.2s, to 1.2 by 0.5s, to 1.25 by 1s; Lerp clamps, so
                // an old flash stays at 1.25 while invisible.
                float scale = age < 0.2f ? Mathf.Lerp(1f, 1.15f, age / 0.2f)
                    : age < 0.5f ? Mathf.Lerp(1.15f, 1.2f, (age - 0.2f) / 0.3f)
                    : Mathf.Lerp(1.2f, maxScale, (age - 0.5f) / 0.5f);
                drained[i].rectTransform.localScale = Vector3.one * scale;
                // Alpha holds at opacity for 0.5s, fades to zero by 1s, and the final factor hides
                // it outright from 1s on.
                drained[i].color = new Color(1f, 0f, 0f, age < 0.5f ? opacity : Mathf.Lerp(opacity, 0f, (age - 0.5f) / 0.5f) * (age < 1f ? 1f : 0f));
            }
            lastStamina = stamina;

            float elapsed = Time.unscaledTime - lastNoStamina;
            // The backing flash (0.8s): the backing pulses red every 0.2s, then settles back.
            float blink = lastNoStamina >= 0f && elapsed < 0.8f ? 1f - (elapsed % 0.2f) / 0.2f : 0f;
            foreach (var image in backs)
                image.color = new Color(blink, 0f, 0f, opacity + 0.6f * blink * 0.5f);
            // A hard-cut 2px lateral shake for 0.225s, hand-stepped rather than tweened.
            shaker.anchoredPosition = lastNoStamina >= 0f && elapsed < 0.225f
                ? new Vector2((elapsed % 0.075f) < 0.045f ? 2f : -2f, 0f)
                : Vector2.zero;
        }

        static readonly Color charging = new Color(1f, 0.93333334f, 0f, 1f);
    }

    // Execute mark: while Killing Blow has stock, every enemy in range at or below its execute
    // threshold gets a red body overlay, a pulsing heart and an ASSASSINATE! prompt.
    public class ShivExecuteIndicator : MonoBehaviour
    {
        static Material bodyMaterial;
        static bool bodyMaterialLoaded;
        static Texture heartTexture;
        static Texture glowTexture;
        static Texture ringTexture;
        CharacterBody ownerBody;
        Camera sceneCamera;
        public static float indicatorRange = 30f;
        // The world size is how wide the heart is across; its screen size is clamped to a pixel range.
        const float heartWorldSize = 0.75f;
        const float heartMinPixels = 34f;
        const float heartMaxPixels = 88f;
        // The prompt hangs this far above the body's EDGE, not its center (see DrawAssassinate).
        const float promptGap = 0.6f;
        // Glow is one extra soft red heart behind the core; the ring reads as a heartbeat.
        const float glowScale = 1.9f;   // red halo size relative to the heart
        const float ringPeriod = 1.2f;
        const float ringMaxScale = 3f;
        const float popLength = 0.15f;  // appear pop: 0.4x to full over this many seconds
        static readonly Color heartRed = new Color32(250, 28, 28, 255);
        static readonly Color ringPink = new Color(1f, 0.45f, 0.45f);
        /// <summary>
        /// Keyed by body so each target gets exactly one overlay, one mark visual and one spawn
        /// burst until it leaves the set.
        /// </summary>
        readonly Dictionary<CharacterBody, Mark> marks = new Dictionary<CharacterBody, Mark>();
        readonly List<CharacterBody> stale = new List<CharacterBody>();

        sealed class Mark
        {
            public TemporaryOverlayInstance overlay;
            public float start;
            public ShivKbKillableMark visual;
        }

        void Awake() { ownerBody = GetComponent<CharacterBody>(); }

        void OnDisable() { ClearMarks(); }

        bool IsLocalShiv(out LocalUser localUser)
        {
            localUser = LocalUserManager.GetFirstLocalUser();
            return ownerBody != null && localUser != null && localUser.cachedBody == ownerBody
                && ownerBody.healthComponent != null && ownerBody.healthComponent.alive
                && ownerBody.teamComponent != null;
        }

        void Update()
        {
            LocalUser localUser;
            if (!IsLocalShiv(out localUser))
            {
                ClearMarks();
                return;
            }
            var special = ownerBody.skillLocator != null ? ownerBody.skillLocator.special : null;
            // Marks show only while the special has stock; with none, every mark is removed.
            if (special == null || special.stock <= 0)
            {
                ClearMarks();
                return;
            }

            sceneCamera = localUser.cameraRigController != null
                ? localUser.cameraRigController.sceneCam
                : null;
            // Falls back to the main camera when the rig has no scene camera, so OnGUI can still
            // project.
            if (sceneCamera == null) sceneCamera = Camera.main;

            TeamIndex shivTeam = ownerBody.teamComponent.teamIndex;
            float rangeSq = indicatorRange * indicatorRange;
            stale.Clear();
            // Every existing mark starts as stale and is kept only if it passes all filters again
            // this frame, so targets that heal, leave range or die are dropped.
            stale.AddRange(marks.Keys);
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null || body == ownerBody) continue;
                HealthComponent health = body.healthComponent;
                if (health == null || !health.alive) continue;
                if (body.teamComponent != null && body.teamComponent.teamIndex == shivTeam) continue;
                if ((body.corePosition - ownerBody.corePosition).sqrMagnitude > rangeSq) continue;
                if (health.combinedHealthFraction > ShivMod.Survivors.Shiv.SkillStates.KillingBlow.executeThreshold)
                    continue;
                stale.Remove(body);
                if (!marks.ContainsKey(body))
                {
                    marks[body] = new Mark
                    {
                        overlay = AddBodyOverlay(body),
                        start = Time.unscaledTime,
                        visual = ShivKbKillableMark.Spawn(body)
                    };
                    ShivKbKillableBurst.Spawn(body);
                }
            }
            for (int i = 0; i < stale.Count; i++)
                RemoveMark(stale[i]);

            // The heartbeat follows the owner only while at least one mark exists.
            ShivKillingBlowHeartbeat.Follow(NearestMark() != null ? ownerBody.gameObject : null);
        }

        GameObject NearestMark()
        {
            CharacterBody nearest = null;
            float nearestSq = float.MaxValue;
            foreach (CharacterBody body in marks.Keys)
            {
                if (body == null) continue;
                float distanceSq = (body.corePosition - ownerBody.corePosition).sqrMagnitude;
                if (distanceSq >= nearestSq) continue;
                nearestSq = distanceSq;
                nearest = body;
            }
            return nearest != null ? nearest.gameObject : null;
        }

        // Each prompted target gets a red body through a copy of the game's crit overlay material.
        static TemporaryOverlayInstance AddBodyOverlay(CharacterBody target)
        {
            if (!bodyMaterialLoaded)
            {
                Material source = CharacterModel.fullCritMaterial;
                if (source != null)
                {
                    bodyMaterialLoaded = true;
                    bodyMaterial = new Material(source) { name = "matShivExecuteMark" };
                }
                // A null fullCritMaterial only means the prefab has not loaded yet; only a
                // long-elapsed null is given up on.
                else if (Time.unscaledTime > 30f)
                {
                    bodyMaterialLoaded = true;
                    Debug.LogWarning("[Shiv Execute Mark] CharacterModel.fullCritMaterial is not loaded; red body off.");
                }
            }
            if (bodyMaterial == null || target.modelLocator == null || target.modelLocator.modelTransform == null)
                return null;
            CharacterModel model = target.modelLocator.modelTransform.GetComponent<CharacterModel>();
            if (model == null) return null;
            TemporaryOverlayInstance instance = TemporaryOverlayManager.AddOverlay(model.gameObject);
            instance.duration = 1f;
            instance.animateShaderAlpha = false;
            // The overlay is never ended by the manager; RemoveMark drops it by managerIndex, and
            // the index check skips one already gone.
            instance.destroyComponentOnEnd = false;
            instance.destroyObjectOnEnd = false;
            instance.originalMaterial = bodyMaterial;
            instance.AddToCharacterModel(model);
            return instance;
        }

        void RemoveMark(CharacterBody target)
        {
            Mark mark;
            if (!marks.TryGetValue(target, out mark)) return;
            marks.Remove(target);
            if (mark.visual != null) Destroy(mark.visual.gameObject);
            if (mark.overlay != null && mark.overlay.managerIndex >= 0)
                TemporaryOverlayManager.RemoveOverlay(mark.overlay.managerIndex);
        }

        void ClearMarks()
        {
            if (marks.Count == 0) return;
            stale.Clear();
            stale.AddRange(marks.Keys);
            for (int i = 0; i < stale.Count; i++)
                RemoveMark(stale[i]);
            ShivKillingBlowHeartbeat.Stop();
        }

        // Screen position by projecting each mark's core; the heart scales with distance within
        // a pixel range. Pop and ring keys come from the Mark's own age, no coroutine - it dies
        // with the mark.
        void OnGUI()
        {
            // Draws only on Repaint, since OnGUI runs several times per frame for other events.
            if (Event.current.type != EventType.Repaint
                || marks.Count == 0 || sceneCamera == null)
                return;
            if (heartTexture == null)
            {
                heartTexture = TextureOf("shiv_execute_heart.png");
                glowTexture = TextureOf("shiv_execute_glow.png");
                ringTexture = TextureOf("shiv_execute_ring.png");
                if (heartTexture == null) return;
            }

            Color oldColor = GUI.color;
            float now = Time.unscaledTime;
            // Pixels per world unit at distance 1 for this vertical FOV; dividing by depth gives
            // the heart's size in pixels.
            float screenScale = Screen.height / (2f * Mathf.Tan(sceneCamera.fieldOfView * 0.5f * Mathf.Deg2Rad));
            foreach (KeyValuePair<CharacterBody, Mark> entry in marks)
            {
                CharacterBody target = entry.Key;
                if (target == null) continue;
                // Mid-body, at the core.
                Vector3 world = target.corePosition;
                Vector3 screen = sceneCamera.WorldToScreenPoint(world);
                // Points behind the camera are skipped; projecting them would mirror onto the
                // screen.
                if (screen.z <= 0f) continue;
                float heartSize = Mathf.Clamp(heartWorldSize * screenScale / screen.z, heartMinPixels, heartMaxPixels);
                float age = now - entry.Value.start;
                if (age < popLength)
                    heartSize *= Mathf.Lerp(0.4f, 1f, age / popLength);
                // GUI space has y down while screen space has y up, so y is flipped.
                Vector2 centre = new Vector2(screen.x, Screen.height - screen.y);
                if (glowTexture != null)
                    Draw(glowTexture, centre,
                        heartSize * glowScale, new Color(heartRed.r, heartRed.g, heartRed.b, 0.55f));
                if (ringTexture != null)
                {
                    // The ring grows from 1x to 3x the heart and fades out over each 1.2s cycle,
                    // then restarts.
                    float phase = Mathf.Repeat(age / ringPeriod, 1f);
                    Draw(ringTexture, centre, heartSize * Mathf.Lerp(1f, ringMaxScale, phase),
                        new Color(ringPink.r, ringPink.g, ringPink.b, 0.8f * (1f - phase)));
                }
                Draw(heartTexture, centre, heartSize, Color.white);
                DrawAssassinate(target);
            }
            GUI.color = oldColor;
        }

        static readonly GUIContent assassinateText = new GUIContent("ASSASSINATE!");
        static GUIStyle assassinateStyle;

        // Project a point promptGap above the body's top edge, so the prompt tracks the body's size
        // instead of a fixed screen offset.
        void DrawAssassinate(CharacterBody target)
        {
            Vector3 screen = sceneCamera.WorldToScreenPoint(target.corePosition + Vector3.up * (target.bestFitRadius + promptGap));
            if (screen.z <= 0f) return;
            if (assassinateStyle == null)
                assassinateStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false
                };
            // Scales with resolution so it reads the same at any screen size.
            assassinateStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height / 1080f * 13f, 9f, 26f));
            Vector2 textSize = assassinateStyle.CalcSize(assassinateText);
            Rect rect = new Rect(
                screen.x - textSize.x / 2f,
                Screen.height - screen.y - textSize.y / 2f,
                textSize.x,
                textSize.y);
            assassinateStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            // Draws the text eight times, offset by one pixel, in dark colour to give an outline
            // behind the white label.
            for (int ox = -1; ox <= 1; ox++)
            for (int oy = -1; oy <= 1; oy++)
            {
                if (ox == 0 && oy == 0) continue;
                GUI.Label(new Rect(rect.x + ox, rect.y + oy, rect.width, rect.height),
                    assassinateText, assassinateStyle);
            }
            assassinateStyle.normal.textColor = Color.white;
            GUI.color = Color.white;
            GUI.Label(rect, assassinateText, assassinateStyle);
        }

        static void Draw(Texture texture, Vector2 centre, float size, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(
                new Rect(centre.x - size * 0.5f, centre.y - size * 0.5f, size, size),
                texture,
                ScaleMode.StretchToFill,
                true);
        }

        static Texture TextureOf(string file)
        {
            Sprite sprite = ShivHudSprites.Load(file);
            return sprite != null ? sprite.texture : null;
        }
    }
}
