// Stand-in for the host game's masters and AI (RoR2.CharacterMaster, RoR2.CharacterAI): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public partial class Inventory : NetworkBehaviour
    {
        readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public event Action onInventoryChanged;
        public int GetItemCount(ItemIndex itemIndex) => items.TryGetValue(itemIndex, out var n) ? n : 0;
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0) return;
            if (!itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            items[itemIndex] = GetItemCount(itemIndex) + count;
            onInventoryChanged?.Invoke();
        }
    }

    // The skins a player picked per body.
    public partial class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public partial class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var s) ? s : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) { skins[bodyIndex] = skinIndex; }
        }
    }

    public partial class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
    }

    public partial class CharacterMaster : NetworkBehaviour
    {
        static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static event Action<CharacterMaster> onStartGlobal;

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool destroyOnBodyDeath = true;
        public bool isBoss;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        public Loadout loadout = new Loadout();
        public ulong experience;
        public GameObject bodyInstanceObject { get; private set; }
        public bool lostBodyToDeath { get; private set; }
        public event Action<CharacterBody> onBodyStart;
        public event Action onBodyDeath;

        public Inventory inventory { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        // Team level from experience: level n needs 4 * (1.55^(n-1) - 1) / 0.55 experience.
        public float level => 1f + Mathf.Floor(Mathf.Log(1f + experience * 0.55f / 4f) / Mathf.Log(1.55f));

        void Awake()
        {
            inventory = GetComponent<Inventory>() ?? gameObject.AddComponent<Inventory>();
            minionOwnership = GetComponent<MinionOwnership>() ?? gameObject.AddComponent<MinionOwnership>();
            loadout = new Loadout();
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        void Start() { onStartGlobal?.Invoke(this); }
        void OnDestroy() { instancesList.Remove(this); }

        public void GiveExperience(ulong amount) { experience += amount; }

        // Makes the body from bodyPrefab at the place given, on this master's team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (bodyPrefab == null) return null;
            if (bodyInstanceObject != null) Destroy(bodyInstanceObject);
            var bodyObject = Instantiate(bodyPrefab, position, rotation);
            bodyObject.name = bodyPrefab.name;
            bodyObject.SetActive(true);
            var body = bodyObject.GetComponent<CharacterBody>();
            bodyInstanceObject = bodyObject;
            lostBodyToDeath = false;
            if (body != null)
            {
                body.masterObject = gameObject;
                if (body.teamComponent != null) body.teamComponent.teamIndex = teamIndex;
                body.level = level;
                body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
                body.RecalculateStats();
                if (body.healthComponent != null) { body.healthComponent.health = body.maxHealth; body.healthComponent.shield = body.maxShield; }
            }
            var director = bodyObject.GetComponent<CharacterDirection>();
            if (director != null) director.forward = rotation * Vector3.forward;
            NetworkServer.Spawn(bodyObject);
            foreach (var ai in GetComponents<CharacterAI.BaseAI>()) ai.OnBodyStart(body);
            if (body != null) onBodyStart?.Invoke(body);
            return body;
        }

        public CharacterBody GetBody() => bodyInstanceObject != null ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        public void OnBodyDeath(CharacterBody body)
        {
            if (body == null || body.gameObject != bodyInstanceObject) return;
            lostBodyToDeath = true;
            onBodyDeath?.Invoke();
            if (destroyOnBodyDeath && playerCharacterMasterController == null) Destroy(gameObject, 1f);
        }

        /// <summary>
        /// Not part of the game's class: it empties the static instance list so that a later run
        /// starts with no masters registered.
        /// </summary>
        public static void StubClear() { instancesList.Clear(); }
    }
}

namespace RoR2.CharacterAI
{
    // One rule of an AI master: when its conditions hold, press its skill and move/aim as it says.
    public partial class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy }
        public enum MovementType { ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, MoveDirection }
        public enum ButtonPressType { Hold, Abstain }

        public string customName;
        public SkillSlot skillSlot = SkillSlot.None;
        public Skills.SkillDef requiredSkill;
        public bool requireSkillReady;
        public float minUserHealthFraction = float.NegativeInfinity, maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity, maxTargetHealthFraction = float.PositiveInfinity;
        public float minDistance, maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS, selectionRequiresOnGround;
        public int maxTimesSelected = -1;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS, activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public float moveInputScale = 1f;
        public AimType aimType = AimType.AtMoveTarget;
        public bool shouldSprint;
        public bool shouldFireEquipment;
        public ButtonPressType buttonPressType;
        public float driverUpdateTimerOverride = -1f;
        public bool noRepeat;
        public int timesSelected;
    }

    // Drives its master's body: picks the nearest enemy, then the first skill driver whose conditions hold.
    public partial class BaseAI : MonoBehaviour
    {
        public bool fullVision;
        public float visionRange = 100f;

        public CharacterMaster master { get; private set; }
        public CharacterBody body { get; private set; }
        public InputBankTest bodyInputBank { get; private set; }
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        public AISkillDriver selectedSkilldriver { get; private set; }
        public HurtBox currentEnemy;
        float retargetTimer, tapToggle;

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            skillDrivers = GetComponents<AISkillDriver>();
        }

        public void OnBodyStart(CharacterBody newBody)
        {
            body = newBody;
            bodyInputBank = newBody != null ? newBody.inputBank : null;
            skillDrivers = GetComponents<AISkillDriver>();
        }

        void FixedUpdate()
        {
            if (body == null && master != null && master.GetBody() != null) OnBodyStart(master.GetBody());
            if (body == null || bodyInputBank == null || body.healthComponent == null || !body.healthComponent.alive) return;
            retargetTimer -= Time.fixedDeltaTime;
            if (retargetTimer <= 0f || currentEnemy == null || currentEnemy.healthComponent == null || !currentEnemy.healthComponent.alive)
            {
                retargetTimer = 0.2f;
                currentEnemy = FindEnemy();
            }
            var driver = ChooseDriver();
            if (driver != selectedSkilldriver && driver != null) driver.timesSelected++;
            selectedSkilldriver = driver;
            Drive(driver);
        }

        HurtBox FindEnemy()
        {
            var search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent != null ? body.teamComponent.teamIndex : TeamIndex.Monster),
                searchOrigin = body.corePosition,
                maxDistanceFilter = fullVision ? float.PositiveInfinity : visionRange,
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(body.gameObject);
            foreach (var h in search.GetResults()) return h;
            return null;
        }

        GenericSkill SkillFor(SkillSlot slot) => body.skillLocator != null ? body.skillLocator.GetSkill(slot) : null;

        AISkillDriver ChooseDriver()
        {
            float userFraction = body.healthComponent.combinedHealthFraction;
            float distance = currentEnemy != null ? Vector3.Distance(body.corePosition, currentEnemy.transform.position) : float.PositiveInfinity;
            float targetFraction = currentEnemy != null && currentEnemy.healthComponent != null ? currentEnemy.healthComponent.combinedHealthFraction : 0f;
            foreach (var d in skillDrivers)
            {
                if (d == null || !d.enabled) continue;
                if (d.maxTimesSelected >= 0 && d.timesSelected >= d.maxTimesSelected) continue;
                if (d.noRepeat && d == selectedSkilldriver) continue;
                var skill = SkillFor(d.skillSlot);
                if (d.skillSlot != SkillSlot.None && (skill == null || (d.requireSkillReady && !skill.IsReady()))) continue;
                if (d.requiredSkill != null && (skill == null || skill.skillDef != d.requiredSkill)) continue;
                if (userFraction < d.minUserHealthFraction || userFraction > d.maxUserHealthFraction) continue;
                if (d.moveTargetType == AISkillDriver.TargetType.CurrentEnemy)
                {
                    if (currentEnemy == null) continue;
                    if (distance < d.minDistance || distance > d.maxDistance) continue;
                    if (targetFraction < d.minTargetHealthFraction || targetFraction > d.maxTargetHealthFraction) continue;
                    if (d.selectionRequiresTargetLoS && !HasLoS(currentEnemy.transform.position)) continue;
                }
                if (d.selectionRequiresOnGround && (body.characterMotor == null || !body.characterMotor.isGrounded)) continue;
                return d;
            }
            return null;
        }

        bool HasLoS(Vector3 point) => !Physics.Linecast(body.corePosition, point, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Moves in a straight line along the flattened direction to the enemy, with no
        /// path-finding, and never jumps. The game's AI instead steers along its navigation node
        /// graph.
        /// </summary>
        void Drive(AISkillDriver d)
        {
            var bank = bodyInputBank;
            Vector3 toTarget = currentEnemy != null ? currentEnemy.transform.position - body.corePosition : Vector3.zero;
            Vector3 flat = new Vector3(toTarget.x, 0f, toTarget.z).normalized;
            Vector3 move = Vector3.zero;
            if (d != null && currentEnemy != null)
            {
                switch (d.movementType)
                {
                    case AISkillDriver.MovementType.ChaseMoveTarget: move = flat; break;
                    case AISkillDriver.MovementType.FleeMoveTarget: move = -flat; break;
                    case AISkillDriver.MovementType.StrafeMovetarget: move = Vector3.Cross(Vector3.up, flat); break;
                }
                move *= d.moveInputScale;
            }
            bank.moveVector = move;
            if (d != null && currentEnemy != null && d.aimType != AISkillDriver.AimType.None && toTarget != Vector3.zero)
                bank.aimDirection = d.aimType == AISkillDriver.AimType.MoveDirection && move != Vector3.zero ? move.normalized : toTarget.normalized;
            else if (move != Vector3.zero) bank.aimDirection = move.normalized;

            tapToggle = tapToggle > 0f ? 0f : 1f;
            bool press = d != null && d.buttonPressType != AISkillDriver.ButtonPressType.Abstain
                && (d.buttonPressType == AISkillDriver.ButtonPressType.Hold || tapToggle > 0f);
            bank.skill1.PushState(press && d.skillSlot == SkillSlot.Primary);
            bank.skill2.PushState(press && d.skillSlot == SkillSlot.Secondary);
            bank.skill3.PushState(press && d.skillSlot == SkillSlot.Utility);
            bank.skill4.PushState(press && d.skillSlot == SkillSlot.Special);
            bank.sprint.PushState(d != null && d.shouldSprint);
            bank.activateEquipment.PushState(d != null && d.shouldFireEquipment);
            bank.jump.PushState(false);
        }
    }
}
