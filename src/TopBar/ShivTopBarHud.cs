/*
 * Draws a top-of-screen RoR2 HUD bar for a local player whose body prefab carries
 * ShivRageController. Team portraits sit on the left, grouped enemy slots on the right, and a
 * centre block between them shows stage, level, run clock, boss kills, difficulty tier and enemy
 * count. A global HUD-target hook adds one bar per HUD, and Build lays out every widget once. Each
 * Update shows or hides the bar, hiding, trimming or moving the vanilla widgets it covers and
 * restoring them when it hides. The centre refreshes every frame and the team and enemy scans
 * every quarter second, while slivers, badge, streaks and item strip animate on unscaled time.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.TopBar
{
    /// <summary>
    /// Deadlock's top bar for everyone playing Shiv: team on the left, run clock,
    /// difficulty and enemy count in the middle, enemies on the right.
    /// Replaces the vanilla run timer and difficulty bar.
    /// </summary>
    public sealed class ShivTopBarHud : MonoBehaviour
    {
        /// <summary>
        /// Horizontal step between neighbouring slots. Team slot i sits at sideWidth - 88*(i+1), so
        /// slot 0 ends right at the centre gap and slot 5 starts at 32.
        /// </summary>
        private const float slotPitch = 88f;
        private const float heroW = 72f;
        private const float heroH = 76f;
        private const float coinSize = 60f;
        private const float tagW = 40f;
        private const float tagH = 22f;
        /// <summary>
        /// Width of each side block; six slots of 88 take 528 of its 560 units.
        /// </summary>
        private const float sideWidth = 560f;
        private const float centreWidth = 232f;
        private const float centreGap = 10f;

        private const float heroTop = 44f;
        // — the spree text sits below the slots
        private const float spreeH = 34f;
        private const float heroScale = 1.1733334f;
        // — the special skill badge
        private const float ultSize = 22f;
        // Where the badge rests when it is not popping.
        private static readonly Vector2 UltRest = new Vector2(44f, -152f);
        private const float ultRowH = 26f;

        /// <summary>
        /// Number of slots built per side; every team and enemy scan fills at most this many.
        /// </summary>
        private const int sideCapacity = 6;
        /// <summary>
        /// Seconds of unscaled time between team and enemy rescans; the centre, health and streak
        /// visuals still update every frame.
        /// </summary>
        private const float scanInterval = 0.25f;
        /// <summary>
        /// Name of the bar's root object. OnHudTargetChanged looks it up under the HUD's main
        /// container so a second bar is not added to the same HUD.
        /// </summary>
        private const string rootName = "Shiv top bar HUD";

        // — settings
        private static ConfigEntry<bool> showBar;
        /// <summary>
        /// Bound in Init; Scale clamps its value to 0.3–2.
        /// </summary>
        private static ConfigEntry<float> barScale;

        private static readonly Color amber = Hex(0xD4860B);
        private static readonly Color amberText = Hex(0x201500);
        private static readonly Color sapphire = Hex(0x4D75C3);
        private static readonly Color bossColor = Hex(0xFF410D);
        private static readonly Color midColor = Hex(0x6D5FC0);
        private static readonly Color offWhite = Hex(0xFFEFD7);
        private static readonly Color offBlack = Hex(0x10130D);
        private static readonly Color lowHealth = Hex(0xB02727);
        private static readonly Color lowHealthSliver = Hex(0xFF5656);
        private static readonly Color pendingDamage = Hex(0xE87F3D);
        private static readonly Color stripColor = Hex(0xE4E1DC);
        private static readonly Color stripText = Hex(0x15120C);
        private static readonly Color deadCoin = new Color(0.0627451f, 0.07450981f, 0.050980393f, 0.93f);

        private static Texture mysteryIcon;
        private const float deadlockCoin = 70.4f;
        // Deadlock's health sliver: 13.64 x 42.61 px beside the portrait.
        private const float sliverW = 13.636363f;
        private const float sliverH = 42.613636f;
        const float sliverCentreX = 13.799999f, sliverCentreY = 36.2f;
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners. Unity fills it bottom-left, top-left,
        /// top-right, bottom-right, so index 0 gives a bottom edge and index 1 a top edge.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static Sprite portraitMask;
        private static Sprite whiteSprite;

        /// <summary>
        /// The HUD this bar was created for, set before Build runs.
        /// </summary>
        private HUD hud;
        private RectTransform root;
        private CanvasGroup rootGroup;
        /// <summary>
        /// Last visibility applied; UpdateTimed only toggles the root alpha and the vanilla widgets
        /// when the computed value differs from it.
        /// </summary>
        private bool shownState;

        private const float itemStripWidth = 560f;
        private const float itemIconMax = 36f;
        private const float itemMaxRows = 5f;
        private const float itemPad = 4f;
        private const float itemLabelWidth = 46f;
        private const float itemAutoOpenSeconds = 4f;
        private const float itemSlideSpeed = 900f;

        private static ConfigEntry<KeyCode> itemKey;
        private static ConfigEntry<bool> itemStripEnabled;
        private RectTransform itemStrip;
        private RectTransform itemDisplayRect;
        private Image itemStripBacking;
        private CanvasGroup itemStripGroup;
        private ShivTopBarText itemLabel;
        private ShivTopBarText itemKeyLabel;
        private ItemInventoryDisplay itemDisplay;
        /// <summary>
        /// itemsMoved is true while the vanilla inventory display is reparented into the strip;
        /// itemsPinnedOpen is the state toggled by the item key.
        /// </summary>
        private bool itemsMoved, itemsPinnedOpen;
        private KeyCode itemKeyShown;
        /// <summary>
        /// Unscaled time until which the strip stays open after the item count grows.
        /// </summary>
        private float itemsOpenUntil;
        private float itemIconSize;
        private float itemContentHeight;
        private Transform itemHomeParent;
        private int itemHomeSibling;
        /// <summary>
        /// Home layout of the vanilla inventory display, saved when it is moved into the strip and
        /// written back when it is returned.
        /// </summary>
        private Vector2 itemHomeAnchorMin, itemHomeAnchorMax, itemHomePivot, itemHomePosition, itemHomeSize;
        private float itemHomeMaxHeight, itemHomeMaxIcon;
        private Graphic[] itemDisplayFrame = new Graphic[0];
        /// <summary>
        /// Current animated strip height; a negative value makes the next UpdateItemStrip jump
        /// straight to the wanted height.
        /// </summary>
        private float itemShownHeight = -1f;
        /// <summary>
        /// Active icon count from the last measurement; -1 means none yet, so the first measurement
        /// never counts as new items.
        /// </summary>
        private int itemCount = -1;
        private static readonly Color itemBacking = new Color(0f, 0f, 0f, 0.5f);

        // Kill streak trigger animation.
        const float triggerLength = 1.6f;
        const float dropLength = 0.2f;
        const float dropDistance = 20f;
        const float textInLength = 1f;

        const float fireFrameTime = 1f / 30f;
        const float streakFireAlpha = 0.85f;
        const float spreeY = 182f;
        const float spreeNumberSize = 30f;
        const float spreeLabelSize = 12f;
        static readonly Color spreeOutline = new Color(0f, 0f, 0f, 0.85f);
        static readonly Color streakText = Hex(0x25FFAF);
        static readonly Color streakTag = Hex(0x90FFE3);
        static readonly Color streakCoin = Hex(0x99FFD6);
        static readonly Color fireGlow = Hex(0x1AF3A7);
        static readonly Color fleckColor = Hex(0xD8FFF0);
        static readonly float[] fleckX = { 16f, 46f, 66f, 34f, 58f };
        static readonly float[] fleckDelay = { 0f, 0.3f, 0.6f, 0.8f, 0.45f };
        static Sprite[] fireFrames;

        /// <summary>
        /// Widgets and live state for one portrait slot. Team and enemy slots share the type; the
        /// sliver, badge and fire parts stay null on enemy slots.
        /// </summary>
        private sealed class Slot
        {
            public RectTransform rect;
            public RectTransform hero;
            public CanvasGroup group;
            public Image coin, glow, pill, sliverBack, sliverPending, sliverFill, tag;
            public RawImage art;
            public ShivTopBarText tagText, plusText;
            public CharacterMaster master;
            public float baseX;
            public bool isShiv, gilded;
            public GameObject bodyPrefab;
            public Texture prefabPortrait;
            public CharacterBody body;
            public ShivBloodlettingController bloodletting;
            public float shownHealth = -1f;   // -1 = snap on next update
            public float shownFill;
            public Image ult;
            public RectTransform ultRect;
            public bool isLocal, ultReady;
            /// <summary>
            /// Unscaled time the badge last became ready; -1 means no pop to play.
            /// </summary>
            public float ultPopAt = -1f;
            public Mask mask;
            public Image maskImage;
            public RectTransform maskRect;
            public RectTransform fx, streakRoot;
            public CanvasGroup fxGroup, streakGroup;
            public Image glowDisc;
            public Image[] flames;
            public float[] flamePhase;
            public Image[] flecks;
            public ShivTopBarText streakNumber, streakBoss, streakSpree;
            /// <summary>
            /// Unscaled time of the last streak trigger; starting at -10 keeps the 1.6 s trigger
            /// animation from playing before any trigger.
            /// </summary>
            public float triggerStart = -10f;
            /// <summary>
            /// Streak count last laid out in the spree text; -1 forces a relayout the next time the
            /// streak shows.
            /// </summary>
            public int shownStreak = -1;
        }

        /// <summary>
        /// Each list gets sideCapacity slots in Build and is never resized afterwards.
        /// </summary>
        private readonly List<Slot> teamSlots = new List<Slot>();
        private readonly List<Slot> enemySlots = new List<Slot>();
        /// <summary>
        /// Reused on every enemy scan: samples holds one entry per living non-player body, and
        /// slotData receives the grouped slots built from them.
        /// </summary>
        private readonly List<EnemySample> samples = new List<EnemySample>();
        private readonly List<EnemySlot> slotData = new List<EnemySlot>();
        /// <summary>
        /// Portrait per slot key, cleared and rebuilt on each enemy scan.
        /// </summary>
        private readonly Dictionary<string, Texture> portraits = new Dictionary<string, Texture>();
        /// <summary>
        /// Masters of every boss group's combat squad, mapped to a shared horde id or to 0 when
        /// each member stands alone.
        /// </summary>
        private readonly Dictionary<CharacterMaster, int> bossMasters = new Dictionary<CharacterMaster, int>();
        private readonly List<CharacterMaster> teamMasters = new List<CharacterMaster>();
        private float nextScan;
        /// <summary>
        /// Last sample of run stopwatch and ambient level used by MeasureRate; a negative time
        /// means no sample yet.
        /// </summary>
        private float rateSampleTime = -1f, rateSampleLevel;
        private int rateStage = -1;
        private float levelsPerSecond;

        // — vanilla widgets we replace
        private readonly List<CanvasGroup> hiddenVanilla = new List<CanvasGroup>();
        private readonly List<Graphic> hiddenGraphics = new List<Graphic>();
        private readonly List<LayoutElement> ignoredLayout = new List<LayoutElement>();
        private readonly List<bool> ignoredBefore = new List<bool>();
        private bool runPanelTrimmed;
        /// <summary>
        /// Highest world-space top edge among the hidden run-panel children. It stays negative
        /// infinity until an active child is measured, and PlaceObjective does nothing while it
        /// stays there.
        /// </summary>
        private float hiddenTop = float.NegativeInfinity;
        private RectTransform objectiveRect;
        /// <summary>
        /// objectiveOriginal is the panel's position before trimming, objectiveShift the measured
        /// upward move in parent units, objectiveApplied the position last written.
        /// </summary>
        private Vector2 objectiveOriginal, objectiveShift, objectiveApplied;
        private bool objectivePlaced, objectiveKept;
        /// <summary>
        /// Vanilla widgets pushed below the bar rather than hidden, paired by index with their
        /// original anchored positions.
        /// </summary>
        private readonly List<RectTransform> movedVanilla = new List<RectTransform>();
        private readonly List<Vector2> movedOriginal = new List<Vector2>();

        private DifficultyBarController difficultyBar;
        private ShivTopBarText stageText, levelText, clockText, killsText, enemiesText, tierText, nextText;
        /// <summary>
        /// Per-value text caches, so the per-frame SetText calls reuse one string for each number
        /// instead of concatenating a new one every frame.
        /// </summary>
        private readonly Dictionary<int, string> stageLabels = new Dictionary<int, string>();
        private readonly Dictionary<int, string> levelLabels = new Dictionary<int, string>();
        private readonly Dictionary<int, string> numbers = new Dictionary<int, string>();
        private readonly Dictionary<int, string> tierLabels = new Dictionary<int, string>();
        private readonly Dictionary<int, string> hordeLabels = new Dictionary<int, string>();
        private readonly Dictionary<int, string> plusLabels = new Dictionary<int, string>();
        private ShivTopBarText skullText, diamondText;
        private Image difficultyIcon;
        private Image fillImage;

        static Color Hex(int rgb)
        {
            // Splits a 0xRRGGBB int into three bytes, each scaled to 0–1, with alpha 1; e.g.
            // 0xFF8000 gives (1, 0.502, 0, 1).
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        public static void Init()
        {
            // Returns on a second call, so the entries are bound and the HUD hook is subscribed
            // only once.
            if (showBar != null) return;
            showBar = Modules.Config.MyConfig.Bind(
                "Shiv HUD",
                "Show top bar",
                true,
                "Show the Deadlock top bar (team, run clock and difficulty, enemies, boss kill streak) when playing Shiv.");

            barScale = Modules.Config.MyConfig.Bind(
                "Shiv HUD",
                "Top bar scale",
                1f,
                "Size of the Deadlock top bar (1 = Deadlock's 1080p size). Updates live.");

            // Every HUD retarget runs OnHudTargetChanged, which is where bars are created.
            HUD.onHudTargetChangedGlobal += OnHudTargetChanged;
        }

        private static void OnHudTargetChanged(HUD hud)
        {
            if (hud == null || hud.mainContainer == null) return;
            // The bar is only created when the viewing player's master uses a body with
            // ShivRageController and the HUD setting is on; otherwise nothing is added for this
            // retarget.
            if (!LocalPlaysShiv(hud) || !ShivHudSettings.UseDeadlockHud) return;

            Transform existing = hud.mainContainer.transform.Find(rootName);
            // A retarget on a HUD that already has the bar keeps the existing one.
            if (existing != null) return;

            GameObject go = new GameObject(rootName, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>();
            rect.SetParent(hud.mainContainer.transform, false);
            // Stretched to fill the main container, so the bar's top-centre anchor tracks the top
            // middle of the HUD.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            ShivTopBarHud bar = go.AddComponent<ShivTopBarHud>();
            bar.hud = hud;
            // hud must be set before Build, which reads it while hiding vanilla widgets and
            // building the item strip.
            bar.Build();
        }

        private static CharacterMaster LocalMaster(HUD hud)
        {
            // Reads the master through the HUD's local user viewer; null when either is missing.
            return hud != null && hud.localUserViewer != null ? hud.localUserViewer.cachedMaster : null;
        }

        private static bool LocalPlaysShiv(HUD hud)
        {
            return IsShiv(LocalMaster(hud));
        }

        private static bool IsShiv(CharacterMaster master)
        {
            // A master counts as Shiv only when its body prefab carries a ShivRageController.
            return master != null
                && master.bodyPrefab != null
                && master.bodyPrefab.GetComponent<ShivRageController>() != null;
        }

        private void Build()
        {
            // The mystery icon and portrait mask are static and shared by every bar, so they are
            // created on the first Build only.
            if (mysteryIcon == null)
            {
                mysteryIcon = RoR2.LegacyResourcesAPI.Load<Texture>("Textures/MiscIcons/texMysteryIcon");
            }
            if (portraitMask == null)
            {
                portraitMask = MakePortraitMask();
            }

            // Starts invisible until the first UpdateTimed that decides the bar should show. With
            // raycasts not blocked, clicks reach whatever lies beneath.
            rootGroup = gameObject.AddComponent<CanvasGroup>();
            rootGroup.interactable = rootGroup.blocksRaycasts = false;
            rootGroup.alpha = 0f;

            // 2*560 + 232 + 2*10 = 1372 units wide, and 168 + 34 = 202 tall including the spree
            // row.
            float width = 2 * sideWidth + centreWidth + 2 * centreGap;
            root = MakeRect(transform, "Bar", 0f, 0f, width, 168f + spreeH);
            // Pinned by its top centre to the top centre of the stretched parent, so the scale set
            // in ApplyScale grows it down and outward from there.
            root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 1f);
            root.anchoredPosition = Vector2.zero;

            for (int i = 0; i < sideCapacity; i++)
            {
                // Team slots run leftward from the centre (slot 0 at 472, slot 5 at 32); enemy
                // slots run rightward from 812 (slot 5 at 1252).
                teamSlots.Add(BuildSlot(root, "Team " + i, sideWidth - slotPitch * (i + 1), true));
                enemySlots.Add(BuildSlot(root, "Enemy " + i, sideWidth + centreWidth + 2 * centreGap + slotPitch * i, false));
            }

            BuildCentre(sideWidth + centreGap);
            // Streak texts were added to root inside BuildSlot, before the centre existed. Moving
            // them last in sibling order draws them above the centre block.
            RaiseStreakTexts();
            // Hide only registers widgets here; nothing vanishes until the first shown frame calls
            // SetVanillaHidden(true).
            HideVanilla();
            BuildItemPanel();

            ApplyScale();
        }

        private static void AssignMaster(Slot slot, CharacterMaster master)
        {
            // Same master and same body prefab means nothing to reset, so the cached body and
            // sliver state are kept. A null master given to an already empty slot also returns
            // here.
            if (slot.master == master)
            {
                if (master == null || master.bodyPrefab == slot.bodyPrefab) return;
            }

            slot.master = master;
            slot.bodyPrefab = master != null ? master.bodyPrefab : null;
            slot.isShiv = IsShiv(master);

            // No live body to ask: read the prefab's portrait.
            CharacterBody prefab = master != null && master.bodyPrefab != null
                ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
            slot.prefabPortrait = prefab != null ? prefab.portraitIcon : null;

            // Cleared so UpdateTeamLive re-reads the body, bloodletting controller and skin for
            // the new master.
            slot.body = null;
            slot.bloodletting = null;
            slot.gilded = false;
        }

        // The wedge sprite, or a plain white sprite when it is missing.
        static Sprite WedgeSprite(string file)
        {
            Sprite sprite = ShivHudSprites.Load(file);
            if (sprite != null) return sprite;
            // The fallback is built once from Unity's white texture with a centre pivot and shared
            // by every later call.
            if (whiteSprite == null)
                whiteSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), new Vector2(0.5f, 0.5f));
            return whiteSprite;
        }

        static Image MakeVerticalFill(RectTransform parent, string name, Color color)
        {
            Image image = MakeImage(parent, name, WedgeSprite("shiv_topbar_health_wedge.png"), 0f, 0f, sliverW, sliverH, color);
            // Filled from the bottom up.
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Vertical;
            image.fillOrigin = 0;
            return image;
        }

        private Slot BuildSlot(RectTransform parent, string name, float x, bool friend)
        {
            Slot slot = new Slot();
            // baseX is kept so UpdateStreaks can reset the slot's x each frame while it moves only
            // y for the drop.
            slot.baseX = x;
            slot.rect = MakeRect(parent, name, x, 0f, slotPitch, 168f);
            slot.group = slot.rect.gameObject.AddComponent<CanvasGroup>();

            // MakeRect's position is replaced next. The hero pivots at its bottom centre, sits 44
            // in (half the 88 pitch) and 120 down, and is scaled by heroScale around that pivot.
            slot.hero = MakeRect(slot.rect, "Hero", 8f, heroTop, heroW, heroH);
            slot.hero.pivot = new Vector2(0.5f, 0f);
            slot.hero.anchoredPosition = new Vector2(44f, -120f);
            slot.hero.localScale = Vector3.one * heroScale;

            // Glow sits behind the coin; the pill backs the local player's portrait.
            slot.glow = MakeImage(slot.hero, "Glow", ShivHudSprites.Load("shiv_topbar_coin.png"), -3f, 5f, 78f, 78f, bossColor);
            slot.pill = MakeImage(slot.hero, "Pill", ShivHudSprites.Load("shiv_topbar_pill.png"), 6f, 0f, coinSize, 74f, amber);
            // Coin colour differs by side; it is recoloured later by health, tier and streak
            // state.
            slot.coin = MakeImage(slot.hero, "Coin", ShivHudSprites.Load("shiv_topbar_coin.png"), 6f, 14f, coinSize, coinSize, friend ? amber : sapphire);

            // The portrait is clipped to a round top and a square bottom.
            Image maskedFrame = MakeImage(slot.hero, "Portrait mask", portraitMask, -4f, -8f, 80f, 84f, Color.white);
            // A UI Mask clips child graphics to the alpha of its image; the portrait below is its
            // child.
            slot.mask = maskedFrame.gameObject.AddComponent<Mask>();
            slot.mask.showMaskGraphic = false;   // the mask is never drawn itself
            slot.maskImage = maskedFrame;
            slot.maskRect = maskedFrame.rectTransform;

            slot.art = new GameObject("Portrait", typeof(RectTransform)).AddComponent<RawImage>();
            slot.art.raycastTarget = false;
            RectTransform artRect = slot.art.rectTransform;
            // Stretched to fill the mask frame, so resizing the frame in SetPortrait resizes the
            // portrait with it.
            artRect.SetParent(maskedFrame.rectTransform, false);
            artRect.anchorMin = Vector2.zero; artRect.anchorMax = Vector2.one;
            artRect.offsetMin = artRect.offsetMax = Vector2.zero;

            // Health sliver only for team slots. Enemy slots leave sliverBack null, which
            // BuildStreak also uses to skip them.
            if (friend)
            {
                slot.sliverBack = MakeImage(slot.hero, "Health", WedgeSprite("shiv_topbar_health_wedge.png"), 0f, 0f,
                    sliverW, sliverH, new Color(0f, 0f, 0f, 0.87f));
                RectTransform sliver = slot.sliverBack.rectTransform;
                sliver.pivot = new Vector2(0.5f, 0.5f);
                // Centred at (13.8, -36.2) in hero space and tilted 10 degrees.
                sliver.anchoredPosition = new Vector2(sliverCentreX, -sliverCentreY);
                sliver.localEulerAngles = new Vector3(0f, 0f, 10f);

                // Pending damage under the health fill, both filling from the bottom.
                slot.sliverPending = MakeVerticalFill(sliver, "Pending", pendingDamage);
                // Fill is created after Pending, so it draws on top and the pending colour shows
                // only above where the fill stops.
                slot.sliverFill = MakeVerticalFill(sliver, "Fill", offWhite);

                Sprite outline = ShivHudSprites.Load("shiv_topbar_health_border.png");
                // The border is optional; without its sprite the sliver has no outline.
                if (outline != null)
                    MakeImage(sliver, "Border", outline, 0f, 0f, sliverW, sliverH, offBlack);
            }

            // Centred horizontally at (88 - 40) / 2 = 24 from the slot's left edge, 117 down.
            slot.tag = MakeImage(slot.rect, "Tag", null, (slotPitch - tagW) / 2f, 117f, tagW, tagH, friend ? amber : sapphire);
            slot.tagText = ShivTopBarText.Create(slot.tag.rectTransform, "Tag text", false, 15f, friend ? amberText : offWhite, 0.5f);
            CentreOn(slot.tagText, slot.tag.rectTransform);

            if (friend)
            {
                slot.ult = MakeImage(slot.rect, "Ult", ShivHudSprites.Load("shiv_topbar_ult_off.png"),
                    0f, 0f, ultSize, ultSize, Color.white);
                slot.ultRect = slot.ult.rectTransform;
                slot.ultRect.pivot = new Vector2(0.5f, 0.5f);
                slot.ultRect.anchoredPosition = UltRest;
                // Hidden until UpdateUlt finds this slot is the local player's.
                slot.ult.gameObject.SetActive(false);
            }

            // The "+N" overflow text lives on the coin. Other methods test its width to tell an
            // overflow slot from a portrait slot.
            slot.plusText = ShivTopBarText.Create(slot.coin.rectTransform, "Plus", false, 20f, offWhite, 0.5f);
            CentreOn(slot.plusText, slot.coin.rectTransform);

            BuildStreak(slot);

            // Every slot starts inactive; the scans activate as many as they need.
            slot.rect.gameObject.SetActive(false);
            return slot;
        }

        private void BuildCentre(float x)
        {
            // Centre block spanning x 570 to 802, 50 down and 74 tall. Its rows are the clock row
            // (24), the kills/difficulty/enemies row (30) and the difficulty strip (20), which add
            // up to 74.
            RectTransform centre = MakeRect(root, "Centre", x, 50f, centreWidth, 74f);
            Color clockColor = new Color(1f, 0.937f, 0.843f, 0.9f);

            RectTransform upper = MakeImage(centre, "Clock row", null, 0f, 0f, centreWidth, 24f, new Color(0f, 0f, 0f, 0.565f)).rectTransform;
            stageText = Text(upper, "Stage", true, 13f, clockColor, 0f, 10f, 12f);
            // Alignments 0, 0.5 and 1 with x at 10, 116 and 222 put stage, level and clock at the
            // left, middle and right of the 232-wide row.
            levelText = Text(upper, "Level", false, 15f, clockColor, 0.5f, 116f, 12f);
            clockText = Text(upper, "Clock", false, 15f, clockColor, 1f, 222f, 12f);

            Sprite dust = ShivHudSprites.Load("shiv_topbar_dust.png");

            // Three columns fill the middle row: boss kills from 0 to 94, difficulty icon from 94
            // to 138, enemies from 138 to 232.
            RectTransform kills = MakeImage(centre, "Team boss kills", null, 0f, 24f, 94f, 30f, amber).rectTransform;
            MakeImage(kills, "Dust", dust, 0f, 0f, 94f, 30f, new Color(0f, 0f, 0f, 0.18f));
            killsText = Text(kills, "Kills", false, 20f, amberText, 1f, 52f, 15f);
            skullText = Text(kills, "Skull", false, 17f, amberText, 0f, 58f, 15f);
            skullText.SetText("☠");

            RectTransform difficulty = MakeImage(centre, "Difficulty", null, 94f, 24f, 44f, 30f, new Color(0f, 0f, 0f, 0.69f)).rectTransform;
            // Its sprite is filled in lazily by UpdateCentre from the run's difficulty.
            difficultyIcon = MakeImage(difficulty, "Icon", null, 7f, 0f, 30f, 30f, Color.white);

            RectTransform lower = MakeImage(centre, "Living enemies", null, 138f, 24f, 94f, 30f, sapphire).rectTransform;
            MakeImage(lower, "Dust", dust, 0f, 0f, 94f, 30f, new Color(0f, 0f, 0f, 0.18f));
            diamondText = Text(lower, "Diamond", false, 13f, offWhite, 1f, 38f, 15f);
            diamondText.SetText("◆");
            enemiesText = Text(lower, "Count", false, 20f, offWhite, 0f, 44f, 15f);

            RectTransform strip = MakeImage(centre, "Difficulty strip", null, 0f, 54f, centreWidth, 20f, stripColor).rectTransform;
            // A horizontally filled gradient; UpdateCentre sets its fillAmount to the progress
            // through the current difficulty tier.
            fillImage = MakeImage(strip, "Fill", MakeGradientSprite(), 0f, 0f, centreWidth, 20f, new Color(1f, 1f, 1f, 0.85f));
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            MakeImage(strip, "Dust", dust, 0f, 0f, centreWidth, 20f, new Color(0f, 0f, 0f, 0.12f));
            tierText = Text(strip, "Tier", true, 13f, stripText, 0f, 8f, 10f);
            nextText = Text(strip, "Next", false, 13f, stripText, 1f, 224f, 10f);
        }

        private static ShivTopBarText Text(RectTransform parent, string name, bool pulp, float size, Color color, float alignment, float x, float y)
        {
            ShivTopBarText text = ShivTopBarText.Create(parent, name, pulp, size, color, alignment);
            RectTransform rect = (RectTransform)text.transform;
            // Anchored at the parent's top-left with y negated, matching MakeRect's top-down
            // coordinates.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            return text;
        }

        private static void CentreOn(ShivTopBarText text, RectTransform parent)
        {
            RectTransform rect = (RectTransform)text.transform;
            // Anchored to the parent's middle with no offset.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
        }

        private void HideVanilla()
        {
            // Kept as a field because UpdateCentre reads its segment definitions and levels per
            // segment for the tier strip.
            difficultyBar = hud.GetComponentInChildren<DifficultyBarController>(true);

            // Hide only registers a CanvasGroup; the widgets stay visible until
            // SetVanillaHidden(true) sets the alphas to 0.
            Hide(hud.GetComponentInChildren<RunTimerUIController>(true));
            Hide(difficultyBar);

            HUDBossHealthBarController bossBar = hud.GetComponentInChildren<HUDBossHealthBarController>(true);
            if (bossBar != null)
            {
                // The boss health bar stays visible but is recorded so it can be pushed below the
                // bar each frame.
                Move(bossBar.transform as RectTransform);
            }

            if (hud.itemInventoryDisplay != null)
            {
                // The hidden widget is the inventory display's parent; the display itself may be
                // reparented into the item strip by SetItemsMoved.
                Hide(hud.itemInventoryDisplay.transform.parent);
            }
        }

        private void TrimRunPanel()
        {
            GameObject instance = hud.gameModeUiInstance;
            if (instance == null) return;
            // Returning before this flag is set, when no run panel exists yet, makes UpdateTimed
            // retry next frame. Once it is set, a run panel without an objective panel is left
            // alone for good.
            runPanelTrimmed = true;

            ObjectivePanelController kept = instance.GetComponentInChildren<ObjectivePanelController>(true);
            if (kept == null)
            {
                Debug.LogWarning("[Shiv Top Bar] Run panel " + instance.name + " has no objective panel; left as is.");
                return;
            }

            // Everything in the run panel except the objective panel is hidden.
            List<string> removed = new List<string>();
            List<Transform> keptChain = new List<Transform>();
            // Collects the objective panel's ancestors, from its parent up to and including the
            // run panel root.
            for (Transform walk = kept.transform.parent; walk != null; walk = walk.parent)
            {
                keptChain.Add(walk);
                if (walk == instance.transform) break;
            }
            // If the walk ran out before reaching the run panel root, nothing is hidden.
            if (keptChain.Count == 0 || keptChain[keptChain.Count - 1] != instance.transform)
                return;   // not in this instance: never guess at another hierarchy

            foreach (Transform step in keptChain)
            {
            // For each ancestor, every child that is neither the objective panel nor another
            // ancestor is hidden. For root, column, objective: the column's other children and the
            // root's other children go, while the column itself stays.
            foreach (Transform child in step)
            {
                if (child == kept.transform) continue;
                if (keptChain.Contains(child)) continue;   // still the way down to the kept panel
                Hide(child);
                removed.Add(child.name);

                RectTransform childRect = child as RectTransform;
                // Only children active in the hierarchy are measured; the highest top edge becomes
                // the target the objective is raised to.
                if (childRect != null && child.gameObject.activeInHierarchy)
                {
                    childRect.GetWorldCorners(corners);
                    hiddenTop = Mathf.Max(hiddenTop, corners[1].y);
                }

                // An inactive sibling keeps its layout slot; ignore it while it is removed so it
                // cannot hold an empty gap open (and remember it to restore the flag as it was).
                LayoutElement element = child.GetComponent<LayoutElement>();
                // The LayoutElement and its previous ignoreLayout flag are stored at matching
                // indexes, so SetRunPanelLayout can restore each one.
                if (element == null)
                {
                    element = child.gameObject.AddComponent<LayoutElement>();
                    ignoredBefore.Add(false);
                }
                else
                {
                    ignoredBefore.Add(element.ignoreLayout);
                }
                ignoredLayout.Add(element);
            }

            // Backgrounds on the way down are turned off as well.
            foreach (Graphic peer in step.GetComponents<Graphic>())
            {
                // Only graphics that were enabled are recorded, so restoring turns back on just
                // what was turned off here, including graphics on the run panel root itself.
                if (!peer.enabled) continue;
                hiddenGraphics.Add(peer);
                peer.enabled = false;
            }
            }  // step

            // The groups just added by Hide were not in the list when SetVanillaHidden(true) last
            // ran, so they are zeroed here directly.
            for (int i = 0; i < hiddenVanilla.Count; i++)
            {
                if (hiddenVanilla[i] != null) hiddenVanilla[i].alpha = 0f;
            }

            objectiveRect = kept.transform as RectTransform;
            // The original position is recorded before any layout change, so untrimming can put it
            // back.
            if (objectiveRect != null) objectiveOriginal = objectiveRect.anchoredPosition;
            SetRunPanelLayout(true);
            Debug.Log("[Shiv Top Bar] Run panel " + instance.name + ": kept " + kept.name + "; hid " + string.Join(", ", removed.ToArray())
                + "; backgrounds off " + hiddenGraphics.Count + ".");
        }

        private void SetRunPanelLayout(bool trimmed)
        {
            // Trimmed, every recorded element is ignored by layout; untrimmed, each gets back the
            // flag it had before.
            for (int i = 0; i < ignoredLayout.Count; i++)
            {
                if (ignoredLayout[i] != null) ignoredLayout[i].ignoreLayout = trimmed || ignoredBefore[i];
            }

            if (objectiveRect == null) return;

            RectTransform panelRect = hud.gameModeUiInstance != null
                ? hud.gameModeUiInstance.transform as RectTransform : null;
            // Rebuilt immediately so the objective's rect reflects the collapsed layout before it
            // is measured or restored.
            if (panelRect != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(panelRect);

            if (!trimmed)
            {
                // Stops KeepObjectivePlaced from reapplying the shift after the panel is restored.
                objectiveKept = false;
                objectiveRect.anchoredPosition = objectiveOriginal;
                objectivePlaced = false;
                return;
            }

            PlaceObjective();
        }

        // Measured once: the objective is moved up to the top of the hidden widgets.
        private void PlaceObjective()
        {
            // Nothing to align to when no active child was hidden.
            if (objectiveRect == null || float.IsNegativeInfinity(hiddenTop)) return;

            if (!objectivePlaced)
            {
                objectiveRect.GetWorldCorners(corners);
                // World-space distance from the objective's top edge up to the highest hidden top
                // edge; the rebuilt layout may already have closed part of it.
                float need = hiddenTop - corners[1].y;
                // The parent can be scaled too; move in its own units.
                Transform parentTransform = objectiveRect.parent;
                float parentScale = parentTransform != null ? parentTransform.lossyScale.y : 1f;
                // Converted to parent units; e.g. hiddenTop 900, objective top 820 and a parent
                // y-scale of 0.5 give a shift of 80 / 0.5 = 160. A gap already closed (need ≤ 0)
                // gives no shift.
                objectiveShift = need > 0f && parentScale > 0f ? new Vector2(0f, need / parentScale) : Vector2.zero;
                objectivePlaced = true;
                Debug.Log("[Shiv Top Bar] Objective moved up " + objectiveShift.y.ToString("F0") + " (layout already moved it if 0).");
            }
            // The shift is added to the current position, and objectiveKept lets
            // KeepObjectivePlaced hold it there.
            objectiveApplied = objectiveRect.anchoredPosition + objectiveShift;
            objectiveRect.anchoredPosition = objectiveApplied;
            objectiveKept = true;
        }

        // The panel rewrites its position from its own layout only sometimes; between those
        // writes it is simply moved back where the measurement put it.
        private void KeepObjectivePlaced()
        {
            // Subscribed to Canvas.willRenderCanvases in OnEnable, so this runs before each canvas
            // render.
            if (!objectiveKept || objectiveRect == null) return;

            Vector2 current = objectiveRect.anchoredPosition;
            // Within 0.1 units (0.01 squared) of what was last written, so nothing rewrote it.
            if ((current - objectiveApplied).sqrMagnitude < 0.01f) return;

            // The panel rewrote its own position: that is the new original now.
            objectiveApplied = current + objectiveShift;
            objectiveRect.anchoredPosition = objectiveApplied;
        }

        private void Move(RectTransform rect)
        {
            // Duplicates are ignored so each widget keeps a single original position.
            if (rect == null || movedVanilla.Contains(rect)) return;
            movedVanilla.Add(rect);
            movedOriginal.Add(rect.anchoredPosition);
        }

        private void PlaceBelowBar(RectTransform rect, Vector2 original)
        {
            // Back at the original place first, so the shift is always derived from the stock
            // layout instead of sliding on every update.
            rect.anchoredPosition = original;

            // When the item strip holds shown items it hangs below the bar, so its bottom is the
            // edge to clear.
            LowestTopBarPart().GetWorldCorners(corners);
            // Bottom edge of the bar, less a small gap (y grows upward).
            float need = corners[0].y - 6f * root.lossyScale.y;
            rect.GetWorldCorners(corners);
            // With a bar bottom at y 800 and root scale 1, need is 794; a widget whose top is at
            // 820 has lostBy 26 and moves down 26 / parentScale. A widget already below that line
            // stays at its original place.
            float lostBy = corners[1].y - need;   // top edge that ends up above that bottom edge
            Transform parentTransform = rect.parent;
            float parentScale = parentTransform != null ? parentTransform.lossyScale.y : 1f;
            if (lostBy > 0f && parentScale > 0f)
                rect.anchoredPosition = original - new Vector2(0f, lostBy / parentScale);
        }

        private void Hide(Component component)
        {
            if (component == null) return;
            CanvasGroup group = component.GetComponent<CanvasGroup>();
            // An existing CanvasGroup is reused rather than a second one added.
            if (group == null) group = component.gameObject.AddComponent<CanvasGroup>();
            hiddenVanilla.Add(group);
        }

        private void SetVanillaHidden(bool hidden)
        {
            for (int i = 0; i < hiddenVanilla.Count; i++)
            {
                if (hiddenVanilla[i] != null) hiddenVanilla[i].alpha = hidden ? 0f : 1f;
            }
            for (int i = 0; i < hiddenGraphics.Count; i++)
            {
                if (hiddenGraphics[i] != null) hiddenGraphics[i].enabled = !hidden;
            }
            // Run panel layout, item display placement and the moved widgets switch in the same
            // call as the alphas, so they change together with the bar's visibility.
            SetRunPanelLayout(hidden);
            SetItemsMoved(hidden);

            if (hidden)
            {
                PlaceMovedBelowBar();
            }
            else
            {
                // Restoring writes back the originals saved by Move.
                for (int i = 0; i < movedVanilla.Count; i++)
                {
                    if (movedVanilla[i] != null) movedVanilla[i].anchoredPosition = movedOriginal[i];
                }
            }
        }

        private void PlaceMovedBelowBar()
        {
            for (int i = 0; i < movedVanilla.Count; i++)
            {
                if (movedVanilla[i] != null) PlaceBelowBar(movedVanilla[i], movedOriginal[i]);
            }
        }

        private void OnDestroy()
        {
            // Puts every hidden, trimmed and moved vanilla widget back when the bar's object is
            // destroyed.
            SetVanillaHidden(false);
        }

        private static float Scale()
        {
            // A configured 5 gives 2, and 0.1 gives 0.3; without a bound entry the scale is 1.
            return Mathf.Clamp(barScale != null ? barScale.Value : 1f, 0.3f, 2f);
        }

        private void ApplyScale()
        {
            float scale = Scale();
            // Written only when it changed, since this runs every frame.
            if (root.localScale.x != scale) root.localScale = Vector3.one * scale;
        }

        private void Update()
        {
            // Each frame's work runs inside a ShivPerf.Time scope labelled "top bar".
            using (ShivPerf.Time("top bar"))
            {
            UpdateTimed();
            }
        }

        private void UpdateTimed()
        {
            // Nothing runs outside a run or without a HUD.
            if (hud == null || Run.instance == null) return;

            // Re-evaluated each frame, so a changed setting or a master whose body prefab changes
            // hides the bar and restores the vanilla widgets.
            bool shown = showBar.Value && ShivHudSettings.UseDeadlockHud && LocalPlaysShiv(hud);
            if (shown != shownState)
            {
                shownState = shown;
                rootGroup.alpha = shown ? 1f : 0f;
                SetVanillaHidden(shown);
            }
            if (!shown) return;

            // Retried each shown frame until the run panel exists.
            if (!runPanelTrimmed) TrimRunPanel();
            ApplyScale();
            // The strip's height is settled before PlaceMovedBelowBar measures the lowest bar
            // part, so moved widgets follow it within the same frame.
            UpdateItemStrip();
            PlaceMovedBelowBar();
            UpdateCentre();

            // Unscaled time keeps the scans running while game time is paused or slowed.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + scanInterval;
                ScanTeam();
                ScanEnemies();
                // Item count is measured at the scan rate too; growth in the count opens the
                // strip.
                UpdateItemPanel();
            }

            // Runs after the scans so new slot assignments show this frame. UpdateStreaks runs
            // last and overrides coin and pill colours for slots on a streak.
            UpdateTeamLive();
            UpdateStreaks();
        }

        private void UpdateCentre()
        {
            Run run = Run.instance;

            // stageClearCount counts cleared stages, so the first stage shows as "STAGE 1".
            stageText.SetText(StageLabel(run.stageClearCount + 1));
            levelText.SetText(LevelLabel(Mathf.FloorToInt(run.ambientLevel)));
            clockText.SetText(ShivTopBarLogic.FormatClock(run.GetRunStopwatch()));

            killsText.SetText(Number(ShivBossKillTracker.TeamTotal));

            // The icon is looked up only while no sprite is set. A missing def or sprite leaves
            // the image disabled and the lookup repeats on later frames.
            if (difficultyIcon.sprite == null)
            {
                DifficultyDef def = DifficultyCatalog.GetDifficultyDef(run.selectedDifficulty);
                difficultyIcon.sprite = def != null ? def.GetIconSprite() : null;
                difficultyIcon.enabled = difficultyIcon.sprite != null;
            }

            MeasureRate(run);

            // Without the vanilla difficulty bar's segment data, the tier strip keeps its last
            // values.
            if (difficultyBar == null || difficultyBar.segmentDefs == null || difficultyBar.segmentDefs.Length == 0)
                return;

            int count = difficultyBar.segmentDefs.Length;
            int index;
            float progress;
            ShivTopBarLogic.TierProgress(run.ambientLevel, difficultyBar.levelsPerSegment, count, out index, out progress);
            fillImage.fillAmount = progress;
            tierText.SetText(TierLabel(index));

            float seconds = ShivTopBarLogic.SecondsToNextTier(
                run.ambientLevel, difficultyBar.levelsPerSegment, index, count, levelsPerSecond);
            // A negative result from SecondsToNextTier leaves the countdown blank.
            nextText.SetText(seconds < 0f ? "" : ShivTopBarLogic.FormatClock(seconds));
        }

        // Differentiates against the run stopwatch, not Time.unscaledTime, so pausing never
        // changes the rate.
        private void MeasureRate(Run run)
        {
            float now = run.GetRunStopwatch();
            // Restarts on a new stage, on the first call and when the stopwatch goes backward; the
            // rate reads 0 until a fresh sample pair is taken.
            if (run.stageClearCount != rateStage || rateSampleTime < 0f || now < rateSampleTime)
            {
                rateStage = run.stageClearCount;
                rateSampleTime = now;
                rateSampleLevel = run.ambientLevel;
                levelsPerSecond = 0f;
                return;
            }

            float dt = now - rateSampleTime;
            // Samples are at least one stopwatch second apart; e.g. level 10.00 at 100 s and 10.05
            // at 101 s give 0.05 levels per second.
            if (dt < 1f) return;

            float rate = (run.ambientLevel - rateSampleLevel) / dt;
            // A zero or negative change keeps the last positive rate instead of replacing it.
            if (rate > 0f) levelsPerSecond = rate;
            rateSampleTime = now;
            rateSampleLevel = run.ambientLevel;
        }

        private string StageLabel(int stage)
        {
            return Cached(stageLabels, stage, "STAGE ");
        }

        private string LevelLabel(int level)
        {
            return Cached(levelLabels, level, "LV ");
        }

        private string Number(int value)
        {
            return Cached(numbers, value, "");
        }

        private static string Cached(Dictionary<int, string> cache, int value, string prefix)
        {
            string text;
            if (!cache.TryGetValue(value, out text))
            {
                // StageLabel(3) builds "STAGE 3" on first use and returns that same string
                // afterwards.
                text = prefix + value;
                cache[value] = text;
            }
            return text;
        }

        private string TierLabel(int index)
        {
            string text;
            if (tierLabels.TryGetValue(index, out text)) return text;

            string token = difficultyBar.segmentDefs[index].token;
            // Segments without a token fall back to their one-based number, others to the
            // localised token in upper case; each index is resolved once.
            text = string.IsNullOrEmpty(token) ? (index + 1).ToString() : Language.GetString(token).ToUpperInvariant();
            tierLabels[index] = text;
            return text;
        }

        private void ScanTeam()
        {
            teamMasters.Clear();
            CharacterMaster local = LocalMaster(hud);
            // The local player's master comes first and takes slot 0; other players follow in
            // PlayerCharacterMasterController order.
            if (local != null) teamMasters.Add(local);
            ReadOnlyCollection<PlayerCharacterMasterController> players = PlayerCharacterMasterController.instances;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].master != null && players[i].master != local)
                {
                    teamMasters.Add(players[i].master);
                }
            }

            int hidden;
            // hidden is the number of players that do not fit; when it is above zero the slot at
            // index `visible` shows "+hidden" in place of a portrait.
            int visible = ShivTopBarLogic.VisibleTeamCount(teamMasters.Count, sideCapacity, out hidden);

            for (int i = 0; i < sideCapacity; i++)
            {
                Slot slot = teamSlots[i];
                // A slot shows when it holds a visible player, or when it is the first slot after
                // them and some players did not fit.
                bool show = i < visible || (hidden > 0 && i == visible);
                slot.rect.gameObject.SetActive(show);
                if (!show) continue;

                if (i == visible)
                {
                    // The overflow slot is not the local player's, so its special-skill badge is
                    // turned off.
                    slot.isLocal = false;
                    if (slot.ult != null) slot.ult.gameObject.SetActive(false);
                    ShowMore(slot, hidden, true);
                }
                else
                {
                    AssignMaster(slot, teamMasters[i]);
                    slot.plusText.SetText("");
                    slot.art.enabled = true;   // ShowMore turned it off for its "+"
                    slot.tag.enabled = true;
                    // The pill backs the portrait only in slot 0 and only for the local master.
                    slot.pill.enabled = i == 0 && slot.master == local;
                    slot.isLocal = slot.master == local;
                    // Kill counts for the tag are read at the scan rate.
                    slot.tagText.SetText(Number(ShivBossKillTracker.Kills(slot.master)));
                }
            }
        }

        private void UpdateTeamLive()
        {
            for (int i = 0; i < teamSlots.Count; i++)
            {
                Slot slot = teamSlots[i];
                // Skips inactive slots, empty slots and overflow slots, whose plus text has width.
                if (!slot.rect.gameObject.activeSelf || slot.master == null || slot.plusText.Width > 0f) continue;

                // A master whose body prefab changed is reassigned, which also clears the cached
                // body.
                if (slot.master.bodyPrefab != slot.bodyPrefab) AssignMaster(slot, slot.master);

                CharacterBody body = slot.master.GetBody();
                if (body != slot.body)
                {
                    slot.body = body;
                    slot.bloodletting = body != null ? body.GetComponent<ShivBloodlettingController>() : null;
                    // Setting -1 makes the sliver snap to the new body's health rather than ease
                    // from the old one.
                    slot.shownHealth = -1f;
                }

                HealthComponent health = body != null ? body.healthComponent : null;
                bool alive = health != null && health.alive;
                float fraction = alive ? ShivTopBarLogic.HealthFraction(
                    health.health, health.shield, health.fullHealth, health.fullShield) : 0f;
                // Zero when dead or without a bloodletting controller.
                float pending = alive && slot.bloodletting != null
                    ? ShivTopBarLogic.PendingFraction(slot.bloodletting.CurrentDeferredDamage, health.health, health.fullHealth, health.fullShield)
                    : 0f;
                bool critical = alive && fraction < ShivTopBarLogic.LowHealthFraction;
                bool shivSlot = slot.isShiv;
                // Only Shiv slots can be on a streak.
                bool streak = shivSlot && ShivTopBarLogic.OnStreak(ShivBossKillTracker.Streak(slot.master));

                // Shiv's portrait changes with low health and a boss kill streak.
                Texture portrait = TeamPortrait(slot, body, shivSlot, critical, streak);
                SetPortrait(slot, portrait, shivSlot && (critical || streak));
                slot.art.color = alive ? Color.white : new Color(0.2f, 0.2f, 0.2f, 1f);

                // The health sliver eases toward the live value; pending damage shows beneath it.
                slot.sliverBack.gameObject.SetActive(alive);
                // The pending image eases toward the fraction and the health fill toward fraction
                // minus pending; 0.8 and 0.2 give fills of 0.8 and 0.6, leaving a 0.2 band of
                // pending colour on top. A negative shownHealth snaps both on the next live frame.
                if (!alive) slot.shownHealth = -1f;
                else if (slot.shownHealth < 0f) { slot.shownHealth = fraction; slot.shownFill = fraction - pending; }   // snap on (re)assign
                else { slot.shownHealth = ShivTopBarLogic.EaseSliver(slot.shownHealth, fraction, Time.unscaledDeltaTime);
                       slot.shownFill = ShivTopBarLogic.EaseSliver(slot.shownFill, fraction - pending, Time.unscaledDeltaTime); }
                // Clamped at 0 since fraction minus pending can go negative.
                slot.sliverPending.fillAmount = Mathf.Max(0f, slot.shownHealth);
                slot.sliverFill.fillAmount = Mathf.Max(0f, slot.shownFill);
                slot.sliverFill.color = critical ? lowHealthSliver : offWhite;

                // The kill tag changes colour while on a streak.
                slot.tag.color = streak ? streakTag : amber;
                // Text colour follows the tag: offBlack on the streak tag, amberText otherwise.
                slot.tagText.SetStyle(15f, streak ? offBlack : amberText);

                UpdateUlt(slot, body, alive);

                float tagAlpha = alive ? 1f : 0.3f;
                // Written only when it changes; a dead player's tag drops to 0.3 alpha.
                if (slot.tag.canvasRenderer.GetAlpha() != tagAlpha) slot.tag.canvasRenderer.SetAlpha(tagAlpha);
                slot.tagText.gameObject.SetActive(true);

                slot.glow.enabled = false;
                // The coin flashes while health is critical and greys out on death.
                Color discColor = !alive ? deadCoin : critical
                    ? Color.Lerp(lowHealth, lowHealth * 1.6f, Flash()) : amber;
                // Flash returns 0–1, so a critical coin moves between lowHealth and 1.6 times it;
                // the pill shares that colour only while critical.
                slot.coin.color = discColor;
                slot.pill.color = critical ? discColor : amber;
            }
        }

        // The special skill badge: shown only for the local player, it pops when the skill
        // becomes ready.
        private static void UpdateUlt(Slot slot, CharacterBody body, bool alive)
        {
            if (slot.ult == null) return;

            GenericSkill skill = body != null && body.skillLocator != null ? body.skillLocator.special : null;
            // Shown only on the local slot, and only when the body has a special skill or the
            // player is dead, so the badge stays dimmed while dead.
            bool shown = slot.isLocal && (skill != null || !alive);
            if (slot.ult.gameObject.activeSelf != shown) slot.ult.gameObject.SetActive(shown);
            if (!shown) { slot.ultReady = false; slot.ultPopAt = -1f; return; }

            bool ready = alive && skill != null && skill.IsReady();
            // A pop starts on the frame the skill turns ready, not on every frame it stays ready.
            if (ready && !slot.ultReady) slot.ultPopAt = Time.unscaledTime;
            slot.ultReady = ready;

            Sprite sprite = ShivHudSprites.Load(ready ? "shiv_topbar_ult.png" : "shiv_topbar_ult_off.png");
            if (sprite != null && slot.ult.sprite != sprite) slot.ult.sprite = sprite;

            float alpha = !alive ? 0.3f : ready ? 1f : 0.6f;
            if (slot.ult.color.a != alpha) slot.ult.color = new Color(1f, 1f, 1f, alpha);

            float scale, lift;
            // UltPop gets -1 when no pop has started and otherwise the seconds since it did; its
            // scale and lift are applied around the rest position.
            ShivTopBarLogic.UltPop(slot.ultPopAt < 0f ? -1f : Time.unscaledTime - slot.ultPopAt, out scale, out lift);
            slot.ultRect.localScale = Vector3.one * scale;
            slot.ultRect.anchoredPosition = UltRest + new Vector2(0f, lift);
        }

        private static float Flash()
        {
            // Rises from 0 to 1 over 0.35 s and back, a 0.7 s cycle.
            return Mathf.PingPong(Time.unscaledTime / 0.35f, 1f);
        }

        private Texture TeamPortrait(Slot slot, CharacterBody body, bool shiv, bool low, bool streak)
        {
            if (shiv)
            {
                // A gilded skin at low health without a streak loads
                // "shiv_topbar_gilded_critical.png"; a streak takes precedence over low health.
                Sprite sprite = ShivHudSprites.Load((WearsGilded(slot, body) ? "shiv_topbar_gilded_" : "shiv_topbar_")
                    + (streak ? "gloat.png" : low ? "critical.png" : "shiv.png"));
                if (sprite != null) return sprite.texture;
            }

            // The prefab's portrait when no live body can be asked.
            if (body != null && body.portraitIcon != null)
                return body.portraitIcon;
            // Falls back to the prefab portrait saved by AssignMaster, then to the shared mystery
            // icon.
            return slot.prefabPortrait != null ? slot.prefabPortrait : mysteryIcon;
        }

        private static bool WearsGilded(Slot slot, CharacterBody body)
        {
            int gildID = ShivSurvivor.gildedSkinIndex;
            // A negative index means there is no gilded skin to match.
            if (gildID < 0) return false;
            // The result is also stored in slot.gilded, which later calls fall back to when there
            // is neither body nor usable loadout.
            if (body != null) return slot.gilded = body.skinIndex == gildID;

            // No body spawned yet: ask the loadout the character spawns with.
            CharacterMaster master = slot.master;
            if (master != null && master.loadout != null && master.bodyPrefab != null)
            {
                BodyIndex index = BodyCatalog.FindBodyIndex(master.bodyPrefab);
                if (index != BodyIndex.None) return slot.gilded = master.loadout.bodyLoadoutManager.GetSkinIndex(index) == gildID;
            }
            // Last known value; AssignMaster resets it to false.
            return slot.gilded;
        }

        private void SetPortrait(Slot slot, Texture texture, bool halfBody)
        {
            if (slot.art.texture != texture) slot.art.texture = texture;

            // Half-body poses are drawn unmasked; the regular portrait sits in the coin's silhouette.
            Mask mask = slot.mask;
            Image stencil = slot.maskImage;
            // Both the Mask and its stencil image are off for half-body art, and each is written
            // only when it differs.
            if (mask.enabled == halfBody) mask.enabled = !halfBody;
            if (stencil.enabled == halfBody) stencil.enabled = !halfBody;

            RectTransform maskRect = slot.maskRect;
            // Half-body art gets the full 88-wide slot and a 104-tall frame, raised by the badge
            // row height of 26; the regular frame is 80 by 84.
            Vector2 offset = halfBody ? new Vector2(-8f, ultRowH) : new Vector2(-4f, 8f);
            Vector2 size = halfBody ? new Vector2(slotPitch, 104f) : new Vector2(80f, 84f);
            if (maskRect.anchoredPosition != offset) maskRect.anchoredPosition = offset;
            if (maskRect.sizeDelta != size) maskRect.sizeDelta = size;
        }

        private void ShowMore(Slot slot, int hidden, bool friend)
        {
            // Clearing the master makes the live team update skip this slot.
            AssignMaster(slot, null);
            slot.art.texture = null;
            slot.art.enabled = false;
            slot.pill.enabled = false;
            slot.glow.enabled = false;
            if (slot.sliverBack != null) slot.sliverBack.gameObject.SetActive(false);
            slot.coin.color = friend ? amber : sapphire;
            // 3 hidden players give "+3", cached per count.
            slot.plusText.SetText(Cached(plusLabels, hidden, "+"));

            slot.tag.enabled = false;
            slot.tagText.gameObject.SetActive(false);
            // Resets the slot's alpha; ShowEnemy lowers it again for enemy overflow.
            slot.group.alpha = 1f;
        }

        private void ScanEnemies()
        {
            // Boss masters are collected first because each sample's grouping and horde id read
            // them.
            CollectBossMasters();

            samples.Clear();
            portraits.Clear();
            // Walks every team index from Player up to Count, skipping Player itself.
            for (TeamIndex team = TeamIndex.Player; team < TeamIndex.Count; team++)
            {
                if (team == TeamIndex.Player) continue;   // "Exclude the local team": players and their drones
                ReadOnlyCollection<TeamComponent> members = TeamComponent.GetTeamMembers(team);
                for (int i = 0; i < members.Count; i++)
                {
                    CharacterBody body = members[i] != null ? members[i].body : null;
                    // Only living bodies with a health component are counted.
                    if (body == null || body.healthComponent == null || !body.healthComponent.alive) continue;

                    int horde = 0;
                    bool grouped = body.master != null && bossMasters.TryGetValue(body.master, out horde);
                    // A master in any boss group counts as in a boss group even when its body is
                    // not a boss; horde stays 0 outside one, and an unknown body name becomes an
                    // empty key.
                    EnemySample sample = new EnemySample
                    {
                        bodyKey = BodyCatalog.GetBodyName(body.bodyIndex) ?? "",
                        isChampion = body.isChampion,
                        inBossGroup = grouped || body.isBoss,
                        hordeGroupId = horde,
                        isElite = body.isElite,
                        baseMaxHealth = body.baseMaxHealth
                    };
                    samples.Add(sample);

                    string key = ShivTopBarLogic.SlotKey(sample);
                    // The first body seen for a key supplies its portrait for this scan.
                    if (!portraits.ContainsKey(key))
                    {
                        portraits[key] = body.portraitIcon != null ? body.portraitIcon : mysteryIcon;
                    }
                }
            }

            // The count covers every living counted body, not just those that fit in slots.
            enemiesText.SetText(Number(samples.Count));
            // BuildEnemySlots fills slotData from the samples for at most six slots; each active
            // slot then gets its entry.
            ShivTopBarLogic.BuildEnemySlots(samples, sideCapacity, slotData);

            for (int i = 0; i < sideCapacity; i++)
            {
                Slot slot = enemySlots[i];
                bool show = i < slotData.Count;
                slot.rect.gameObject.SetActive(show);
                if (!show) continue;

                ShowEnemy(slot, slotData[i]);
            }
        }

        private void CollectBossMasters()
        {
            // Rebuilt from scratch on each scan, so masters of finished groups drop out.
            bossMasters.Clear();
            List<BossGroup> groups = InstanceTracker.GetInstancesList<BossGroup>();
            for (int g = 0; g < groups.Count; g++)
            {
                BossGroup boss = groups[g];
                // Groups without a combat squad are skipped.
                if (boss == null || boss.combatSquad == null) continue;

                ReadOnlyCollection<CharacterMaster> members = boss.combatSquad.readOnlyMembersList;

                // A group with a champion is not a horde, so each member counts on its own;
                // a group of several non-champions shares one horde id.
                bool hasChampion = false;
                for (int i = 0; i < members.Count; i++)
                {
                    // The champion check reads each member's prefab body, so it works before a
                    // body spawns.
                    CharacterBody body = members[i] != null && members[i].bodyPrefab != null
                        ? members[i].bodyPrefab.GetComponent<CharacterBody>() : null;
                    if (body != null && body.isChampion) hasChampion = true;
                }
                // A squad of three non-champions shares the group's instance id; a squad
                // containing a champion, or a single member, gets 0 for each member.
                int hordeId = members.Count > 1 && !hasChampion ? boss.GetInstanceID() : 0;

                for (int i = 0; i < members.Count; i++)
                {
                    // A master in several groups keeps the id of the last group visited.
                    if (members[i] != null) bossMasters[members[i]] = hordeId;
                }
            }
        }

        private void ShowEnemy(Slot slot, EnemySlot data)
        {
            // Enemy slots never hold a master; they show grouped data only.
            AssignMaster(slot, null);
            slot.pill.enabled = false;

            if (data.isMore)
            {
                ShowMore(slot, data.count, false);
                slot.group.alpha = 0.85f;   // ShowMore resets the whole group
                return;
            }

            Texture portrait;
            // The slot's body key is looked up in the map filled by SlotKey during the scan; a
            // miss shows the mystery icon.
            if (!portraits.TryGetValue(data.bodyKey, out portrait))
            {
                portrait = mysteryIcon;
            }
            slot.art.enabled = true;   // ShowMore turned it off for its "+"
            SetPortrait(slot, portrait, false);
            slot.art.color = Color.white;
            slot.plusText.SetText("");
            slot.tag.enabled = true;
            slot.tagText.gameObject.SetActive(true);

            bool boss = data.tier == EnemyTier.Boss;
            // Boss slots whose key starts with "horde:" are treated as horde groups.
            bool horde = boss && data.bodyKey.StartsWith("horde:");
            Color fill = boss ? bossColor : data.tier == EnemyTier.Mid ? midColor : sapphire;

            slot.coin.color = fill;
            slot.glow.enabled = boss;
            slot.glow.color = new Color(bossColor.r, bossColor.g, bossColor.b, 0.35f);

            slot.tag.color = fill;
            // Tag widths are 64 for a horde, 48 for a lone boss and 40 otherwise, each centred;
            // e.g. (88 - 64) / 2 = 12.
            float tagWidth = boss ? (horde ? 64f : 48f) : tagW;
            slot.tag.rectTransform.sizeDelta = new Vector2(tagWidth, tagH);
            slot.tag.rectTransform.anchoredPosition = new Vector2((slotPitch - tagWidth) / 2f, -117f);
            slot.tagText.SetStyle(boss ? 13f : 15f, offWhite);
            // Horde tags read "BOSS ×" plus the count, lone bosses "BOSS", others their count.
            slot.tagText.SetText(boss ? (horde ? HordeLabel(data.count) : "BOSS") : Number(data.count));
            // Non-boss slots are drawn at 0.85 alpha.
            slot.group.alpha = boss ? 1f : 0.85f;
        }

        private string HordeLabel(int count)
        {
            return Cached(hordeLabels, count, "BOSS ×");
        }

        // — UI helpers

        static RectTransform MakeRect(Transform parent, string name, float x, float y, float w, float h)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Pivot and anchors at the parent's top-left with y negated, so (x, y) is measured
            // right and down from that corner.
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        static Image MakeImage(Transform parent, string name, Sprite sprite, float x, float y, float w, float h, Color color)
        {
            Image image = MakeRect(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // raycastTarget off keeps these images out of UI hit testing.
            image.raycastTarget = false;
            return image;
        }

        // 160x168 at 2 px a unit = 80 x 84: a 30 px radius round top centred at (40, 52) over a
        // square bottom. The stencil only reads alpha.
        static Sprite MakePortraitMask()
        {
            // Alpha8 stores only alpha, which is all the Mask reads.
            Texture2D texture = new Texture2D(160, 168, TextureFormat.Alpha8, false);
            Color32[] pixels = new Color32[160 * 168];
            for (int row = 0; row < 168; row++)
            {
                for (int col = 0; col < 160; col++)
                {
                    float x = (col + 0.5f) / 2f;
                    float y = 84f - (row + 0.5f) / 2f;
                    float dx = x - 40f, dy = y - 52f;
                    // col 80, row 4 maps to (40.25, 81.75), 29.75 from the circle centre, so it is
                    // opaque; col 0, row 0 maps to (0.25, 83.75), about 50.9 away, so it is
                    // transparent.
                    bool filled = y <= 52f || dx * dx + dy * dy <= 900f;
                    pixels[row * 160 + col] = new Color32(255, 255, 255, (byte)(filled ? 255 : 0));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            // Covers the whole 160x168 texture with a centre pivot.
            return Sprite.Create(texture, new Rect(0f, 0f, 160f, 168f), new Vector2(0.5f, 0.5f));
        }

        static Sprite MakeGradientSprite()
        {
            // A 64-pixel, one-row gradient; clamp wrap keeps the end colours from wrapping into
            // each other when it is stretched.
            Texture2D gradient = new Texture2D(64, 1, TextureFormat.RGBA32, false);
            gradient.wrapMode = TextureWrapMode.Clamp;
            for (int i = 0; i < 64; i++)
            {
                // Dividing by 63 makes the first pixel exactly the start colour and the last
                // exactly the end colour.
                gradient.SetPixel(i, 0, Color.Lerp(Hex(0xF0C48A), Hex(0xE08A3A), i / 63f));
            }
            gradient.Apply();
            return Sprite.Create(gradient, new Rect(0f, 0f, 64f, 1f), new Vector2(0.5f, 0.5f));
        }

        // — item strip: the full inventory grid in the empty space under the bar

        private float ItemMaxContentHeight
        {
            // 5 rows of 36-unit icons gives 180 units.
            get { return itemMaxRows * itemIconMax; /* rows of icons at their clamp */ }
        }

        private RectTransform LowestTopBarPart()
        {
            // The strip counts as the lowest part only while it holds the display and shows items.
            return itemsMoved && itemStrip != null && itemCount > 0 ? itemStrip : root;
        }

        /// <summary>
        /// Binds each entry at most once and returns the on/off entry; it is public and static, so
        /// it can run before any bar exists.
        /// </summary>
        public static ConfigEntry<bool> BindItemConfig()
        {
            if (itemKey == null)
            {
                itemKey = Modules.Config.MyConfig.Bind(
                    "Shiv HUD",
                    "Item strip key",
                    KeyCode.I,
                    "Opens or closes the full item grid under the Deadlock top bar (it also opens by itself for a few seconds on a new item).");
            }
            if (itemStripEnabled == null)
            {
                itemStripEnabled = Modules.Config.MyConfig.Bind(
                    "Shiv HUD",
                    "Item strip",
                    false,
                    "Show your items in a strip under the Deadlock top bar (applies on the next stage). Off: items are only listed on the TAB scoreboard.");
            }
            return itemStripEnabled;
        }

        private void BuildItemPanel()
        {
            BindItemConfig();
            // The setting is read only here, so turning it on or off takes effect with the next
            // bar built.
            if (!itemStripEnabled.Value) return;

            itemDisplay = hud.itemInventoryDisplay;
            if (itemDisplay == null) return;

            itemStrip = new GameObject("Shiv item strip", typeof(RectTransform)).GetComponent<RectTransform>();
            itemStrip.SetParent(root, false);
            // Hangs from the bottom centre of the bar by its top edge, 2 units below, and starts 0
            // tall.
            itemStrip.anchorMin = itemStrip.anchorMax = new Vector2(0.5f, 0f);
            itemStrip.pivot = new Vector2(0.5f, 1f);
            itemStrip.anchoredPosition = new Vector2(0f, -2f);
            itemStrip.sizeDelta = new Vector2(itemStripWidth, 0f);

            itemStripBacking = itemStrip.gameObject.AddComponent<Image>();
            itemStripBacking.raycastTarget = false;
            itemStripBacking.color = itemBacking;
            // RectMask2D clips the grid to the strip's current height, which is what lets it slide
            // shut.
            itemStrip.gameObject.AddComponent<RectMask2D>();
            itemStripGroup = itemStrip.gameObject.AddComponent<CanvasGroup>();
            itemStripGroup.alpha = 0f;

            // Both labels sit in the 46-wide left column that the display leaves free through its
            // offsetMin.
            itemLabel = ShivTopBarText.Create(itemStrip, "Items label", true, 11f, offWhite, 0f);
            itemLabel.SetText("ITEMS");
            itemKeyLabel = ShivTopBarText.Create(itemStrip, "Items key", true, 11f, amber, 0f);
            foreach (ShivTopBarText text in new[] { itemLabel, itemKeyLabel })
            {
                RectTransform rect = (RectTransform)text.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            }
            ((RectTransform)itemLabel.transform).anchoredPosition = new Vector2(6f, -12f);
            ((RectTransform)itemKeyLabel.transform).anchoredPosition = new Vector2(6f, -25f);
        }

        private void SetItemsMoved(bool moved)
        {
            // Also returns when already in the requested state, so the home layout is saved only
            // once per move.
            if (itemDisplay == null || itemStrip == null || moved == itemsMoved) return;
            itemsMoved = moved;

            RectTransform display = (RectTransform)itemDisplay.transform;
            if (moved)
            {
                itemHomeParent = display.parent;
                itemHomeSibling = display.GetSiblingIndex();
                itemHomeAnchorMin = display.anchorMin;
                itemHomeAnchorMax = display.anchorMax;
                itemHomePivot = display.pivot;
                itemHomePosition = display.anchoredPosition;
                itemHomeSize = display.sizeDelta;
                itemHomeMaxHeight = itemDisplay.maxHeight;
                itemHomeMaxIcon = itemDisplay.maxIconWidth;

                itemDisplayFrame = display.GetComponents<Graphic>();
                // The display's own graphics are switched off while it sits in the strip and
                // re-enabled on return.
                for (int i = 0; i < itemDisplayFrame.Length; i++) itemDisplayFrame[i].enabled = false;
                // Clamp the icon size and height so the grid lands on whole rows inside the strip.
                itemDisplay.maxHeight = ItemMaxContentHeight;
                itemDisplay.maxIconWidth = itemIconMax;

                // Passing false keeps local values rather than world position; anchors and offsets
                // are then set explicitly.
                display.SetParent(itemStrip, false);
                display.anchorMin = new Vector2(0f, 1f);
                display.anchorMax = new Vector2(1f, 1f);
                display.pivot = new Vector2(0.5f, 1f);
                display.offsetMin = new Vector2(itemLabelWidth, 0f);
                display.offsetMax = new Vector2(-itemPad, 0f);
                // Height fits five clamped rows plus the display's vertical margin above and
                // below.
                display.sizeDelta = new Vector2(display.sizeDelta.x, ItemMaxContentHeight + itemDisplay.verticalMargin * 2f);
                itemDisplayRect = display;
                // Resets the measurement so the first count in the strip does not trigger the
                // auto-open, and so the height snaps.
                itemCount = -1;
                itemShownHeight = -1f;
                UpdateItemPanel();
                return;
            }

            for (int i = 0; i < itemDisplayFrame.Length; i++)
            {
                if (itemDisplayFrame[i] != null) itemDisplayFrame[i].enabled = true;
            }
            itemDisplay.maxHeight = itemHomeMaxHeight;
            itemDisplay.maxIconWidth = itemHomeMaxIcon;
            if (itemHomeParent != null)
            {
                // Put back at its original sibling index as well as under its original parent.
                display.SetParent(itemHomeParent, false);
                display.SetSiblingIndex(itemHomeSibling);
            }
            display.anchorMin = itemHomeAnchorMin;
            display.anchorMax = itemHomeAnchorMax;
            display.pivot = itemHomePivot;
            display.anchoredPosition = itemHomePosition;
            display.sizeDelta = itemHomeSize;
            itemDisplayRect = null;
            // With the display gone, the strip is hidden.
            itemStripGroup.alpha = 0f;
        }

        private void UpdateItemPanel()
        {
            if (!itemsMoved || itemDisplayRect == null) return;

            // Measured from the children themselves: a growing count opens the strip, and the
            // pitch lets the closed strip cut at a whole row.
            float pitch = 0f, below = 0f;
            int count = 0;
            // Counts active icons and finds the lowest icon bottom edge; three rows of 36-unit
            // icons with the last row at y -72 give a content height of 108.
            for (int i = 0; i < itemDisplayRect.childCount; i++)
            {
                RectTransform child = itemDisplayRect.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf) continue;
                count++;
                // Pitch is the prefab width times the icon's scale, the row height used to cut the
                // shut strip.
                pitch = itemDisplay.itemIconPrefabWidth * child.localScale.y;
                float edge = child.localPosition.y - pitch;
                if (edge < below) below = edge;
            }

            // Growth only opens the strip once a previous measurement exists.
            if (itemCount >= 0 && count > itemCount) itemsOpenUntil = Time.unscaledTime + itemAutoOpenSeconds;
            itemCount = count;
            itemIconSize = pitch;
            itemContentHeight = -below;   // down to the last row's bottom edge
            itemStripGroup.alpha = count > 0 ? 1f : 0f;

            // The key label is rewritten only when the bound key changes.
            if (itemKey.Value != itemKeyShown)
            {
                itemKeyShown = itemKey.Value;
                itemKeyLabel.SetText(itemKeyShown.ToString().ToUpperInvariant());
            }
        }

        private void UpdateItemStrip()
        {
            if (!itemsMoved || itemDisplayRect == null || itemCount <= 0) return;

            float now = Time.unscaledTime;
            LocalUser user = hud.localUserViewer;
            // The key is ignored while the local user's UI has focus.
            if (user != null && !user.isUIFocused && Input.GetKeyDown(itemKey.Value))
            {
                bool open = itemsPinnedOpen || now < itemsOpenUntil;
                // Pressing while open for any reason closes it, and pressing while shut pins it
                // open; the auto-open timer is cleared either way.
                itemsPinnedOpen = !open;
                itemsOpenUntil = 0f;
            }
            bool expanded = itemsPinnedOpen || now < itemsOpenUntil;

            float margin = itemDisplay.verticalMargin;
            float shutHeight = Mathf.Max(itemIconSize, 1f);
            float fullHeight = itemContentHeight + margin;
            // With icons 36, margin 4 and content 108, full is 112 and shut is min(112, 36 + 8) =
            // 44.
            float closedHeight = Mathf.Min(fullHeight, shutHeight + margin * 2f);
            float wanted = expanded ? fullHeight : closedHeight;
            // Moves at 900 units per second; a negative height snaps to the target.
            itemShownHeight = itemShownHeight < 0f ? wanted : Mathf.MoveTowards(itemShownHeight, wanted, itemSlideSpeed * Time.unscaledDeltaTime);

            itemStrip.sizeDelta = new Vector2(itemStripWidth, itemShownHeight);
            // visible is 0 shut and 1 open; when the two heights differ by half a unit or less it
            // counts as open.
            float visible = fullHeight - closedHeight > 0.5f
                ? Mathf.InverseLerp(closedHeight, fullHeight, itemShownHeight) : 1f;
            float lift = Mathf.Max(0f, itemContentHeight - shutHeight - margin);
            // Shut, the grid is raised by lift so the top rows pass above the strip and get
            // clipped. With the numbers above, lift is 108 - 36 - 4 = 68, leaving the last row in
            // the 44-unit opening.
            itemDisplayRect.anchoredPosition = new Vector2(itemDisplayRect.anchoredPosition.x, lift * (1f - visible));
        }

        // Boss kill streak: fire behind the portrait and a "BOSS SPREE" count under the slot.

        private void BuildStreak(Slot slot)
        {
            // Only team slots have a sliver, so enemy slots get no streak visuals.
            if (slot.sliverBack == null) return;

            // Fire frames are static and sliced once for every slot.
            if (fireFrames == null) fireFrames = LoadFireFrames();

            slot.fx = MakeRect(slot.hero, "Kill streak fire", -8f, -56f, slotPitch, 134f);
            slot.fx.gameObject.AddComponent<RectMask2D>();
            // First sibling in the hero, so it draws before the glow, coin and portrait.
            slot.fx.SetAsFirstSibling();   // behind the portrait
            slot.fx.pivot = new Vector2(0.5f, 0.5f);
            slot.fx.anchoredPosition = new Vector2(36f, -11f);   // only the scale pivot moves
            slot.fxGroup = slot.fx.gameObject.AddComponent<CanvasGroup>();

            slot.glowDisc = MakeImage(slot.fx, "Glow", ShivHudSprites.Load("shiv_topbar_coin.png"), 4f, 30f, 80f, 96f,
                new Color(fireGlow.r, fireGlow.g, fireGlow.b, 0.55f));
            slot.flames = new[]
            {
                MakeImage(slot.fx, "Flame left", null, 5f, 38f, 46f, 68f, new Color(1f, 1f, 1f, streakFireAlpha)),
                MakeImage(slot.fx, "Flame right", null, 37f, 38f, 46f, 68f, new Color(1f, 1f, 1f, streakFireAlpha)),
                MakeImage(slot.fx, "Flame", null, 2f, -4f, 84f, 124f, Color.white)
            };
            // the left flame is the right one mirrored
            slot.flames[0].rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            slot.flames[0].rectTransform.pivot = new Vector2(0.5f, 0.5f);
            // The centre pivot moves the rect by half of 46 by 68, so adding (23, -34) keeps the
            // mirrored flame in its place.
            slot.flames[0].rectTransform.anchoredPosition += new Vector2(23f, -34f);
            // Different time offsets keep the three flames from showing the same frame.
            slot.flamePhase = new[] { 0.2f, 0.35f, 0f };

            slot.flecks = new Image[fleckX.Length];
            for (int i = 0; i < fleckX.Length; i++)
            {
                slot.flecks[i] = MakeImage(slot.fx, "Fleck", null, fleckX[i], 106f, 4f, 4f, fleckColor);
            }

            // The streak text under the bar: the number beside a two-line label.
            slot.streakRoot = MakeRect(root, "Kill streak text", slot.baseX + 44f, spreeY, 0f, 0f);
            // The streak text hangs from root rather than the slot, 44 in from the slot's left
            // edge and spreeY down, so UpdateStreaks applies the slot's drop to it by hand.
            slot.streakGroup = slot.streakRoot.gameObject.AddComponent<CanvasGroup>();
            slot.streakNumber = ShivTopBarText.Create(slot.streakRoot, "Count", false, spreeNumberSize, streakText, 0f);
            slot.streakBoss = ShivTopBarText.Create(slot.streakRoot, "Boss", true, spreeLabelSize, streakText, 0f);
            slot.streakSpree = ShivTopBarText.Create(slot.streakRoot, "Spree", true, spreeLabelSize, streakText, 0f);
            slot.streakNumber.SetOutline(spreeOutline, 1.5f);
            slot.streakBoss.SetOutline(spreeOutline, 1f);
            slot.streakSpree.SetOutline(spreeOutline, 1f);
            slot.streakBoss.SetText("BOSS");
            slot.streakSpree.SetText("SPREE");

            // Both stay hidden until the slot is on a streak.
            slot.fx.gameObject.SetActive(false);
            slot.streakRoot.gameObject.SetActive(false);
        }

        private void RaiseStreakTexts()
        {
            for (int i = 0; i < teamSlots.Count; i++)
            {
                if (teamSlots[i].streakRoot != null) teamSlots[i].streakRoot.SetAsLastSibling();
            }
        }

        private static Sprite[] LoadFireFrames()
        {
            Sprite sheet = ShivHudSprites.Load("shiv_topbar_fire.png");
            // Without the sheet the array is empty and the flames keep no sprite.
            if (sheet == null) return new Sprite[0];

            // The sheet is cut into 16 equal frames side by side across its full height; a
            // 1024-wide sheet gives 64-pixel frames.
            const int frames = 16;
            Sprite[] result = new Sprite[frames];
            float width = sheet.texture.width / (float)frames;
            for (int i = 0; i < frames; i++)
            {
                result[i] = Sprite.Create(sheet.texture, new Rect(i * width, 0f, width, sheet.texture.height), new Vector2(0.5f, 0.5f));
            }
            return result;
        }

        private void OnEnable()
        {
            ShivBossKillTracker.onStreakTriggered += OnStreakTriggered;
            // Paired with the removals in OnDisable, so no handler stays registered on a disabled
            // or destroyed bar.
            Canvas.willRenderCanvases += KeepObjectivePlaced;
        }

        private void OnDisable()
        {
            ShivBossKillTracker.onStreakTriggered -= OnStreakTriggered;
            Canvas.willRenderCanvases -= KeepObjectivePlaced;
        }

        private void OnStreakTriggered(CharacterMaster master)
        {
            for (int i = 0; i < teamSlots.Count; i++)
            {
                // only Shiv slots animate
                if (teamSlots[i].master == master && teamSlots[i].isShiv)
                {
                    // Every Shiv slot holding that master restarts the trigger animation.
                    teamSlots[i].triggerStart = Time.unscaledTime;
                }
            }
        }

        private void UpdateStreaks()
        {
            float now = Time.unscaledTime;

            for (int i = 0; i < teamSlots.Count; i++)
            {
                Slot slot = teamSlots[i];
                if (slot.fx == null) continue;

                // Inactive, empty, overflow and non-Shiv slots count as having no streak.
                int streak = slot.rect.gameObject.activeSelf && slot.master != null
                    && slot.plusText.Width <= 0f && slot.isShiv
                    ? ShivBossKillTracker.Streak(slot.master) : 0;
                float progress = now - slot.triggerStart;
                // The trigger plays for 1.6 s after OnStreakTriggered, and only while the streak
                // still counts.
                bool animating = ShivTopBarLogic.OnStreak(streak) && progress >= 0f && progress < triggerLength;
                bool shown = ShivTopBarLogic.OnStreak(streak);

                if (slot.fx.gameObject.activeSelf != shown) slot.fx.gameObject.SetActive(shown);
                if (slot.streakRoot.gameObject.activeSelf != shown) slot.streakRoot.gameObject.SetActive(shown);

                // The slot drops down and back up while the trigger plays.
                float drop = 0f;
                if (animating)
                {
                    // Ramps over 0.2 s at both ends: at 0.1 s the drop is 10, between 0.2 and 1.4
                    // s it is the full 20, and at 1.5 s it is back to 10.
                    float edge = Mathf.Clamp01(Mathf.Min(progress, triggerLength - progress) / dropLength);
                    drop = dropDistance * edge;
                }
                // Written each frame for every slot with fire, so y returns to 0 once the drop
                // ends.
                slot.rect.anchoredPosition = new Vector2(slot.baseX, -drop);
                // Resetting shownStreak makes the next streak lay its text out again.
                if (!shown) { slot.shownStreak = -1; continue; }

                if (slot.shownStreak != streak)
                {
                    slot.shownStreak = streak;
                    // The number, then BOSS over SPREE, centred together.
                    slot.streakNumber.SetText(Number(streak));
                    // Centres the number plus label block on the anchor; number width 20 and
                    // labels 30 give a total of 53, the number at -26.5 and the labels at -3.5, 6
                    // up and 6 down.
                    float left = -(slot.streakNumber.Width + 3f
                        + Mathf.Max(slot.streakBoss.Width, slot.streakSpree.Width)) / 2f;
                    ((RectTransform)slot.streakNumber.transform).anchoredPosition = new Vector2(left, 0f);
                    left += slot.streakNumber.Width + 3f;
                    ((RectTransform)slot.streakBoss.transform).anchoredPosition = new Vector2(left, 6f);
                    ((RectTransform)slot.streakSpree.transform).anchoredPosition = new Vector2(left, -6f);
                }

                // The coin hides while the trigger plays.
                float coinAlpha = animating ? 0f : 1f;
                // Coin and pill take the streak colour, fully transparent during the trigger; this
                // runs after UpdateTeamLive and overrides its colours.
                slot.coin.color = new Color(streakCoin.r, streakCoin.g, streakCoin.b, coinAlpha);
                slot.pill.color = new Color(streakCoin.r, streakCoin.g, streakCoin.b, coinAlpha);

                float fxAlpha = streakFireAlpha, fxScale = 1f;
                if (animating)
                {
                    // Grow in, settle, then fade back to the resting opacity.
                    float phase = progress / triggerLength;
                    // phase is progress over 1.6 s. The first 0.24 s grows from 0.4 to 1.05 and
                    // fades in (at 0.12 s: scale 0.725, alpha 0.5), then it settles to 1 at full
                    // alpha until 1.12 s, then alpha eases to 0.85.
                    if (phase < 0.15f)
                    {
                        fxScale = Mathf.Lerp(0.4f, 1.05f, phase / 0.15f);
                        fxAlpha = phase / 0.15f;
                    }
                    else if (phase < 0.7f)
                    {
                        fxScale = Mathf.Lerp(1.05f, 1f, (phase - 0.15f) / 0.55f);
                        fxAlpha = 1f;
                    }
                    else
                    {
                        fxAlpha = Mathf.Lerp(1f, streakFireAlpha, (phase - 0.7f) / 0.3f);
                    }
                }
                slot.fxGroup.alpha = fxAlpha;
                slot.fx.localScale = new Vector3(fxScale, fxScale, 1f);

                for (int flame = 0; flame < slot.flames.Length; flame++)
                {
                    // 30 frames a second over 16 frames; now 1.0 with offset 0.2 gives 36 % 16 =
                    // frame 4.
                    if (fireFrames.Length != 0)
                        slot.flames[flame].sprite = fireFrames[(int)((now + slot.flamePhase[flame]) / fireFrameTime) % fireFrames.Length];
                }

                // Flecks rise and spin over a 1.1 s period, fading in then out.
                for (int fleck = 0; fleck < slot.flecks.Length; fleck++)
                {
                    float period = 1.1f;
                    // Each fleck rises 70 units and turns half a turn per cycle. Alpha climbs over
                    // the first 20% and falls over the rest, e.g. 0.5 at phase 0.1 and again at
                    // 0.6.
                    float phase = Mathf.Repeat((now + fleckDelay[fleck]) / period, 1f);
                    slot.flecks[fleck].rectTransform.anchoredPosition = new Vector2(fleckX[fleck], -106f + 70f * phase);
                    slot.flecks[fleck].rectTransform.localEulerAngles = new Vector3(0f, 0f, -180f * phase);
                    slot.flecks[fleck].color = new Color(fleckColor.r, fleckColor.g, fleckColor.b,
                        phase < 0.2f ? phase / 0.2f : 1f - (phase - 0.2f) / (1f - 0.2f));
                }

                float rootAlpha = 1f, rootScale = 1f, rootRoll = -10f, slideBold = 1f;
                Vector2 textShift = Vector2.zero;
                // The text entrance covers the first second of the trigger.
                if (animating && progress < textInLength)
                {
                    // The text scales in past full size while it turns and fades in, then
                    // settles back; the outline brightens on the way.
                    float phase = progress / textInLength;
                    if (phase < 0.5f)
                    {
                        // At 0.25 s, unit is 0.5: scale 0.7, roll -17.5, alpha 0.25, and 5 units
                        // up.
                        float unit = phase / 0.5f;
                        rootScale = Mathf.Lerp(0.1f, 1.3f, unit);   // past full size, then back
                        rootRoll = Mathf.Lerp(-30f, -5f, unit);
                        rootAlpha = Mathf.Lerp(0f, 0.5f, unit);
                        slideBold = Mathf.Lerp(1f, 3f, unit);
                        textShift = new Vector2(0f, 10f * unit);
                    }
                    else
                    {
                        float unit = (phase - 0.5f) / 0.5f;
                        rootScale = Mathf.Lerp(1.3f, 1f, unit);
                        rootRoll = Mathf.Lerp(-5f, -10f, unit);
                        rootAlpha = Mathf.Lerp(0.5f, 1f, unit);
                        slideBold = Mathf.Lerp(3f, 1f, unit);
                        textShift = new Vector2(0f, 10f * (1f - unit));
                    }
                }
                // Follows the slot's drop and adds the entrance shift.
                slot.streakRoot.anchoredPosition = new Vector2(slot.baseX + 44f, -(spreeY + drop)) + textShift;
                slot.streakRoot.localScale = new Vector3(rootScale, rootScale, 1f);
                // Roll is negated, so the resting -10 becomes +10 degrees on z.
                slot.streakRoot.localEulerAngles = new Vector3(0f, 0f, -rootRoll);
                slot.streakGroup.alpha = rootAlpha;
                // slideBold 1–3 maps to 0–1, so the colour reaches white at the midpoint of the
                // entrance and is streakText at rest.
                Color strokeColor = Color.Lerp(streakText, Color.white, (slideBold - 1f) / 2f);
                slot.streakNumber.SetStyle(spreeNumberSize, strokeColor);
                slot.streakBoss.SetStyle(spreeLabelSize, strokeColor);
                slot.streakSpree.SetStyle(spreeLabelSize, strokeColor);
            }
        }

    }
}
