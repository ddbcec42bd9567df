// Stand-in for the host game's HUD (RoR2.UI): plain replacement so ShivMod runs here; widgets keep and compute their values, no drawing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI
{
    public partial class MPEventSystem : MonoBehaviour
    {
        public enum InputSource { Keyboard, Gamepad }
        public InputSource currentInputSource = InputSource.Keyboard;
        public LocalUser localUser;
    }

    public partial class HGTextMeshProUGUI : TMPro.TextMeshProUGUI { }

    // Pooled child elements instantiated from a prefab under a container.
    public partial class UIElementAllocator<T> where T : Component
    {
        public readonly RectTransform containerTransform;
        public readonly GameObject elementPrefab;
        readonly List<T> elementControllerComponentsList = new List<T>();
        public readonly ReadOnlyCollection<T> elements;

        /// <summary>
        /// markElementsUnsavable and acquireExistingElements are ignored. Children already under
        /// the container are never taken into the list. In the game, acquiring existing elements
        /// adopts them so that AllocateElements counts and reuses them.
        /// </summary>
        public UIElementAllocator(RectTransform containerTransform, GameObject elementPrefab, bool markElementsUnsavable = true, bool acquireExistingElements = false)
        {
            this.containerTransform = containerTransform;
            this.elementPrefab = elementPrefab;
            elements = elementControllerComponentsList.AsReadOnly();
        }

        public void AllocateElements(int desiredCount)
        {
            while (elementControllerComponentsList.Count > desiredCount)
            {
                int last = elementControllerComponentsList.Count - 1;
                var element = elementControllerComponentsList[last];
                elementControllerComponentsList.RemoveAt(last);
                if (element != null) UnityEngine.Object.Destroy(element.gameObject);
            }
            while (elementControllerComponentsList.Count < desiredCount)
            {
                GameObject go = UnityEngine.Object.Instantiate(elementPrefab, containerTransform);
                go.SetActive(true);
                elementControllerComponentsList.Add(go.GetComponent<T>());
            }
        }
    }

    // The health bar: health, shield and barrier pieces laid out as fractions of the bar.
    public partial class HealthBar : MonoBehaviour
    {
        static readonly MethodInfo sourceSetter = typeof(HealthBar).GetProperty("source").GetSetMethod();

        public RectTransform barContainer;
        public UIElementAllocator<Image> barAllocator;
        public TMPro.TextMeshProUGUI currentHealthText;
        public TMPro.TextMeshProUGUI fullHealthText;
        public CharacterBody viewerBody;
        public Color healthColor = new Color(0.35f, 0.85f, 0.3f), shieldColor = new Color(0.3f, 0.55f, 1f), barrierColor = new Color(0.9f, 0.75f, 0.3f, 0.6f);
        public float healthFraction, shieldFraction, barrierFraction;
        HealthComponent _source;

        // The setter runs through any hooks placed on it (MonoMod Hook on the property setter).
        public HealthComponent source
        {
            get => _source;
            set => MonoMod.RuntimeDetour.Hook.StubCall(sourceSetter, args => { ((HealthBar)args[0]).SetSourceInternal((HealthComponent)args[1]); return null; }, this, value);
        }

        void SetSourceInternal(HealthComponent value) { _source = value; }

        void Awake()
        {
            if (barContainer == null) barContainer = (RectTransform)transform;
            if (barAllocator == null)
            {
                var prefab = new GameObject("HealthBarSubBar", typeof(RectTransform), typeof(Image));
                prefab.SetActive(false);
                barAllocator = new UIElementAllocator<Image>(barContainer, prefab);
            }
        }

        void Update()
        {
            if (_source == null) { barAllocator.AllocateElements(0); return; }
            float full = Mathf.Max(1f, _source.fullCombinedHealth);
            healthFraction = Mathf.Clamp01(_source.health / full);
            shieldFraction = Mathf.Clamp01(_source.shield / full);
            barrierFraction = Mathf.Clamp01(_source.barrier / Mathf.Max(1f, _source.fullBarrier));
            barAllocator.AllocateElements(3);
            Place(0, 0f, healthFraction, healthColor);
            Place(1, healthFraction, healthFraction + shieldFraction, shieldColor);
            Place(2, 0f, barrierFraction, barrierColor);
            if (currentHealthText != null) currentHealthText.text = Mathf.CeilToInt(_source.combinedHealth).ToString();
            if (fullHealthText != null) fullHealthText.text = Mathf.CeilToInt(_source.fullCombinedHealth).ToString();
        }

        void Place(int i, float xMin, float xMax, Color color)
        {
            Image image = barAllocator.elements[i];
            if (image == null) return;
            image.enabled = xMax > xMin;
            image.color = color;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = new Vector2(xMin, 0f);
            rect.anchorMax = new Vector2(Mathf.Max(xMin, xMax), 1f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }

    // One skill slot's icon: sprite, stock and cooldown of the target skill.
    public partial class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public GenericSkill targetSkill;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public Image iconImage;
        public TMPro.TextMeshProUGUI cooldownText;
        public TMPro.TextMeshProUGUI stockText;
        public GameObject isReadyPanelObject;

        void Update()
        {
            if (targetSkill == null) return;
            if (iconImage != null) iconImage.sprite = targetSkill.icon;
            float cooldown = targetSkill.cooldownRemaining;
            bool ready = targetSkill.stock > 0;
            if (cooldownText != null) cooldownText.text = ready || cooldown <= 0f ? "" : Mathf.CeilToInt(cooldown).ToString();
            if (stockText != null) stockText.text = targetSkill.maxStock > 1 ? targetSkill.stock.ToString() : "";
            if (isReadyPanelObject != null && isReadyPanelObject.activeSelf != ready) isReadyPanelObject.SetActive(ready);
        }
    }

    public partial class ItemIcon : MonoBehaviour
    {
        public Image image;
        public ItemIndex itemIndex = ItemIndex.None;
        public int itemCount;
    }

    // The item grid: one icon per held item, laid out in rows.
    public partial class ItemInventoryDisplay : MonoBehaviour
    {
        public float maxHeight = 180f;
        public float maxIconWidth = 36f;
        public float verticalMargin = 4f;
        public float itemIconPrefabWidth = 64f;
        public Inventory inventory { get; private set; }
        readonly List<ItemIcon> itemIcons = new List<ItemIcon>();

        // Follows an inventory: the icons are rebuilt whenever it changes.
        public void SetSubscribedInventory(Inventory newInventory)
        {
            if (inventory == newInventory) return;
            if (inventory != null) inventory.onInventoryChanged -= UpdateDisplay;
            inventory = newInventory;
            if (inventory != null) inventory.onInventoryChanged += UpdateDisplay;
            UpdateDisplay();
        }

        void OnDestroy() { if (inventory != null) inventory.onInventoryChanged -= UpdateDisplay; }

        public void UpdateDisplay()
        {
            var items = new List<KeyValuePair<ItemIndex, int>>();
            if (inventory != null)
                foreach (var index in inventory.itemAcquisitionOrder)
                    if (inventory.GetItemCount(index) > 0) items.Add(new KeyValuePair<ItemIndex, int>(index, inventory.GetItemCount(index)));
            SetItems(items);
        }

        // Shows exactly these items (index and count), one icon each.
        public void SetItems(IList<KeyValuePair<ItemIndex, int>> items)
        {
            while (itemIcons.Count > items.Count) { Destroy(itemIcons[itemIcons.Count - 1].gameObject); itemIcons.RemoveAt(itemIcons.Count - 1); }
            while (itemIcons.Count < items.Count)
            {
                var go = new GameObject("ItemIcon", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                // Icons are bare objects with an empty Image. No sprite or stack count is ever
                // shown, unlike the game, which builds each icon from a prefab and sets the item's
                // sprite and count text.
                var icon = go.AddComponent<ItemIcon>();
                icon.image = go.AddComponent<Image>();
                itemIcons.Add(icon);
            }
            float width = (transform as RectTransform).rect.width;
            float scale = Mathf.Min(1f, maxIconWidth / itemIconPrefabWidth);
            float size = itemIconPrefabWidth * scale;
            int perRow = Mathf.Max(1, Mathf.FloorToInt(width / size));
            for (int i = 0; i < items.Count; i++)
            {
                itemIcons[i].itemIndex = items[i].Key;
                itemIcons[i].itemCount = items[i].Value;
                var rect = (RectTransform)itemIcons[i].transform;
                rect.localScale = Vector3.one * scale;
                rect.localPosition = new Vector3((i % perRow) * size, -verticalMargin - (i / perRow) * size, 0f);
            }
        }
    }

    public partial class ChatBox : MonoBehaviour
    {
        public RectTransform standardChatboxRect;
        public RectTransform expandedChatboxRect;
    }

    public partial class DifficultyBarController : MonoBehaviour
    {
        public partial struct SegmentDef
        {
            public string token;
            public string debugString;
            public Color color;
        }

        public SegmentDef[] segmentDefs = Stock();
        public float levelsPerSegment = 3f;

        static SegmentDef[] Stock()
        {
            string[] names = { "EASY", "MEDIUM", "HARD", "VERYHARD", "INSANE", "IMPOSSIBLE", "EXTREME", "DEADLY", "ENDLESS" };
            var list = new SegmentDef[names.Length];
            for (int i = 0; i < names.Length; i++)
                list[i] = new SegmentDef { token = "DIFFICULTY_BAR_" + i, debugString = names[i], color = Color.Lerp(new Color(0.3f, 0.8f, 0.4f), new Color(0.6f, 0f, 0f), i / 8f) };
            return list;
        }
    }

    // The run clock text.
    public partial class RunTimerUIController : MonoBehaviour
    {
        public TMPro.TextMeshProUGUI runStopwatchText;

        void Update()
        {
            if (Run.instance == null || runStopwatchText == null) return;
            int seconds = Mathf.FloorToInt(Run.instance.GetRunStopwatch());
            runStopwatchText.text = (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
        }
    }

    // The boss health bar: shown while a boss group has living members.
    public partial class HUDBossHealthBarController : MonoBehaviour
    {
        public GameObject container;
        public Image fillRectImage;
        public TMPro.TextMeshProUGUI bossNameLabel;
        public BossGroup currentBossGroup;

        void LateUpdate()
        {
            currentBossGroup = null;
            foreach (var group in InstanceTracker.GetInstancesList<BossGroup>())
                if (group != null && group.combatSquad != null && group.combatSquad.memberCount > 0) { currentBossGroup = group; break; }
            bool show = currentBossGroup != null;
            if (container != null && container.activeSelf != show) container.SetActive(show);
            if (!show) return;
            float health = 0f, full = 0f;
            foreach (var member in currentBossGroup.combatSquad.readOnlyMembersList)
            {
                var body = member != null ? member.GetBody() : null;
                if (body == null || body.healthComponent == null) continue;
                health += body.healthComponent.combinedHealth;
                full += body.healthComponent.fullCombinedHealth;
            }
            if (fillRectImage != null) fillRectImage.fillAmount = full > 0f ? health / full : 0f;
            if (bossNameLabel != null) bossNameLabel.text = currentBossGroup.bestObservedName;
        }
    }

    public partial class ObjectivePanelController : MonoBehaviour
    {
        public RectTransform objectiveTrackerContainer;
    }

    // The local player's HUD: containers and the stock widgets, following the camera's target.
    public partial class HUD : MonoBehaviour
    {
        static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();
        public static event Action<HUD> onHudTargetChangedGlobal;
        static HUD() { StubEngine.OnReset += () => instancesList.Clear(); }

        public GameObject mainContainer;
        public GameObject mainUIPanel;
        public GameObject gameModeUiRoot;
        public GameObject gameModeUiInstance;
        public CameraRigController cameraRigController;
        public Canvas canvas;
        public HealthBar healthBar;
        public SkillIcon[] skillIcons = new SkillIcon[0];
        public ItemInventoryDisplay itemInventoryDisplay;
        public LocalUser _localUserViewer;
        GameObject lastBody;

        public LocalUser localUserViewer
        {
            get => _localUserViewer;
            set => _localUserViewer = value;
        }
        public GameObject targetBodyObject => cameraRigController != null ? cameraRigController.target : null;
        public CharacterMaster targetMaster { get; private set; }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        void Update()
        {
            GameObject body = targetBodyObject;
            CharacterBody targetBody = body != null ? body.GetComponent<CharacterBody>() : null;
            targetMaster = targetBody != null ? targetBody.master : null;
            if (body == lastBody) return;
            lastBody = body;
            if (healthBar != null)
            {
                healthBar.viewerBody = targetBody;
                healthBar.source = targetBody != null ? targetBody.healthComponent : null;
            }
            SkillLocator skills = targetBody != null ? targetBody.skillLocator : null;
            for (int i = 0; i < skillIcons.Length; i++)
            {
                if (skillIcons[i] == null) continue;
                skillIcons[i].playerCharacterMasterController = targetMaster != null ? targetMaster.GetComponent<PlayerCharacterMasterController>() : null;
                skillIcons[i].targetSkill = skills != null ? skills.GetSkill(skillIcons[i].targetSkillSlot) : null;
            }
            if (itemInventoryDisplay != null) itemInventoryDisplay.SetSubscribedInventory(targetMaster != null ? targetMaster.inventory : null);
            onHudTargetChangedGlobal?.Invoke(this);
        }

        // Builds the stock HUD for a local player and its camera rig.
        public static HUD Create(LocalUser viewer, CameraRigController rig)
        {
            var root = new GameObject("HUDSimple", typeof(RectTransform));
            var canvas = root.AddComponent<Canvas>();
            var hud = root.AddComponent<HUD>();
            hud.canvas = canvas;
            hud.cameraRigController = rig;
            hud.localUserViewer = viewer;
            if (rig != null) rig.hud = hud;

            hud.mainContainer = Panel(root.transform, "MainContainer", Vector2.zero, Vector2.one);
            hud.mainUIPanel = Panel(hud.mainContainer.transform, "MainUIArea", Vector2.zero, Vector2.one);
            Transform area = hud.mainUIPanel.transform;

            GameObject bottomLeft = Panel(area, "BottomLeftCluster", new Vector2(0f, 0f), new Vector2(0.4f, 0.25f));
            GameObject bar = Panel(bottomLeft.transform, "HealthbarRoot", new Vector2(0f, 0f), new Vector2(1f, 0.2f));
            hud.healthBar = bar.AddComponent<HealthBar>();
            hud.healthBar.currentHealthText = Label(bar.transform, "CurrentHealthText", "");
            hud.healthBar.fullHealthText = Label(bar.transform, "FullHealthText", "");
            GameObject chat = Panel(bottomLeft.transform, "ChatBox", new Vector2(0f, 0.3f), new Vector2(1f, 1f));
            var chatBox = chat.AddComponent<ChatBox>();
            chatBox.standardChatboxRect = (RectTransform)Panel(chat.transform, "StandardRect", Vector2.zero, new Vector2(1f, 0.5f)).transform;
            chatBox.expandedChatboxRect = (RectTransform)Panel(chat.transform, "ExpandedRect", Vector2.zero, Vector2.one).transform;

            GameObject bottomRight = Panel(area, "BottomRightCluster", new Vector2(0.6f, 0f), new Vector2(1f, 0.25f));
            GameObject scaler = Panel(bottomRight.transform, "Scaler", Vector2.zero, Vector2.one);
            string[] actions = { "PrimarySkill", "SecondarySkill", "UtilitySkill", "SpecialSkill" };
            string[] keys = { "M1", "M2", "Shift", "R" };
            hud.skillIcons = new SkillIcon[4];
            for (int i = 0; i < 4; i++)
            {
                GameObject slot = Panel(scaler.transform, "Skill" + (i + 1) + "Root", new Vector2(i * 0.2f, 0f), new Vector2(i * 0.2f + 0.18f, 1f));
                var icon = slot.AddComponent<SkillIcon>();
                icon.targetSkillSlot = (SkillSlot)i;
                icon.iconImage = slot.AddComponent<Image>();
                icon.cooldownText = Label(slot.transform, "CooldownText", "");
                icon.stockText = Label(slot.transform, "StockText", "");
                icon.isReadyPanelObject = Panel(slot.transform, "IsReadyPanel", Vector2.zero, Vector2.one);
                Binding(slot.transform, actions[i], keys[i]);
                hud.skillIcons[i] = icon;
            }
            GameObject equipment = Panel(scaler.transform, "EquipmentSlot", new Vector2(0.8f, 0f), new Vector2(0.98f, 1f));
            Binding(equipment.transform, "Equipment", "Q");

            GameObject top = Panel(area, "TopCenterCluster", new Vector2(0.3f, 0.85f), new Vector2(0.7f, 1f));
            GameObject items = Panel(top.transform, "ItemInventoryDisplayRoot", Vector2.zero, Vector2.one);
            GameObject itemGrid = Panel(items.transform, "ItemInventoryDisplay", Vector2.zero, Vector2.one);
            hud.itemInventoryDisplay = itemGrid.AddComponent<ItemInventoryDisplay>();
            GameObject boss = Panel(area, "BossHealthBarRoot", new Vector2(0.3f, 0.75f), new Vector2(0.7f, 0.8f));
            var bossBar = boss.AddComponent<HUDBossHealthBarController>();
            bossBar.container = Panel(boss.transform, "Container", Vector2.zero, Vector2.one);
            bossBar.fillRectImage = bossBar.container.AddComponent<Image>();
            bossBar.bossNameLabel = Label(bossBar.container.transform, "BossNameLabel", "");
            bossBar.container.SetActive(false);

            hud.gameModeUiRoot = Panel(area, "RightInfoBar", new Vector2(0.8f, 0.3f), new Vector2(1f, 1f));
            GameObject run = Panel(hud.gameModeUiRoot.transform, "ClassicRunInfoHudPanel", Vector2.zero, Vector2.one);
            hud.gameModeUiInstance = run;
            GameObject timer = Panel(run.transform, "TimerPanel", new Vector2(0f, 0.9f), Vector2.one);
            timer.AddComponent<RunTimerUIController>().runStopwatchText = Label(timer.transform, "TimerText", "");
            Panel(run.transform, "DifficultyBar", new Vector2(0f, 0.8f), new Vector2(1f, 0.9f)).AddComponent<DifficultyBarController>();
            GameObject right = Panel(run.transform, "RightInfoBar", Vector2.zero, new Vector2(1f, 0.8f));
            GameObject objective = Panel(right.transform, "ObjectivePanel", new Vector2(0f, 0.6f), Vector2.one);
            objective.AddComponent<ObjectivePanelController>().objectiveTrackerContainer = (RectTransform)objective.transform;
            objective.AddComponent<Image>();
            return hud;
        }

        static GameObject Panel(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return go;
        }

        static TMPro.TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var go = Panel(parent, name, Vector2.zero, Vector2.one);
            var label = go.AddComponent<HGTextMeshProUGUI>();
            label.text = text;
            return label;
        }

        static void Binding(Transform parent, string action, string key)
        {
            var label = Label(parent, "SkillKeyText", key);
            var binding = label.gameObject.AddComponent<InputBindingDisplayController>();
            binding.actionName = action;
            binding.guiLabel = label;
            binding.defaultText = key;
        }
    }
}

namespace RoR2
{
    // A key label for one input action.
    public partial class InputBindingDisplayController : MonoBehaviour
    {
        public static Action onBindingsChanged;
        public string actionName;
        public TMPro.TextMeshProUGUI guiLabel;
        public string defaultText;

        void Awake() { onBindingsChanged += Refresh; }
        void OnDestroy() { onBindingsChanged -= Refresh; }
        void Start() { Refresh(); }

        /// <summary>
        /// This always writes defaultText. It does not look up the key or button the player has
        /// bound to actionName, unlike the game, which shows the current binding for the active
        /// input device.
        /// </summary>
        public void Refresh()
        {
            var label = guiLabel != null ? guiLabel : GetComponent<TMPro.TextMeshProUGUI>();
            if (label != null && defaultText != null) label.text = defaultText;
        }
    }
}
