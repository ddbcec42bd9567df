// Stand-in for the host game's services (RoR2: GlobalEventManager, DotController, Util, Language, LegacyResourcesAPI): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Game-wide hit and death events.
    public partial class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageInfo, GameObject> onHitEnemyServer;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        public static void ServerDamageDealt(DamageReport damageReport)
        {
            var victimBody = damageReport.victimBody;
            if (victimBody != null) victimBody.lastCombatTime = Time.fixedTime;
            if (damageReport.attackerBody != null) damageReport.attackerBody.lastCombatTime = Time.fixedTime;
            onServerDamageDealt?.Invoke(damageReport);
        }

        // On-hit effects of the damage type: bleed and slow.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // The game runs every on-hit item effect in this method; this stub applies only the
            // damage type's slow and bleed, then raises the event.
            if (damageInfo == null || victim == null || damageInfo.rejected || !NetworkServer.active) return;
            var body = victim.GetComponent<CharacterBody>();
            if (damageInfo.damageType.HasFlag(DamageType.SlowOnHit) && body != null && StubGame.slow50 != null) body.AddTimedBuff(StubGame.slow50, 2f);
            if (damageInfo.damageType.HasFlag(DamageType.BleedOnHit) && damageInfo.attacker != null)
            {
                var info = new InflictDotInfo { victimObject = victim, attackerObject = damageInfo.attacker, dotIndex = DotController.DotIndex.Bleed, duration = 3f * damageInfo.procCoefficient, damageMultiplier = 1f };
                DotController.InflictDot(ref info);
            }
            onHitEnemyServer?.Invoke(damageInfo, victim);
        }

        /// <summary>
        /// Does nothing in this stub, unlike the game, which runs its on-hit effects for any object
        /// struck from here.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        public void OnCharacterDeath(DamageReport damageReport) => ProcessDeath(damageReport);

        // The dead body's death behaviour (death state, idle machines, master told), then the global death event.
        public static void ProcessDeath(DamageReport damageReport)
        {
            var body = damageReport.victimBody;
            if (body != null)
            {
                var death = body.GetComponent<CharacterDeathBehavior>();
                if (death != null) death.OnDeath();
                else
                {
                    if (body.master != null) body.master.OnBodyDeath(body);
                    UnityEngine.Object.Destroy(body.gameObject);
                }
                // Here the killing master gets the experience straight away and no gold is given,
                // whereas in the game DeathRewards pays gold and shares the experience with the
                // killer's team.
                if (damageReport.attackerMaster != null && damageReport.victimTeamIndex != damageReport.attackerTeamIndex)
                {
                    var rewards = body.GetComponent<DeathRewards>();
                    damageReport.attackerMaster.GiveExperience(rewards != null ? rewards.expReward : (ulong)Mathf.Max(1f, body.level * 2f));
                }
            }
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        public static void StubClear() { instance = null; }
    }

    public partial struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public float? totalDamage;
        public uint? maxStacksFromAttacker;
    }

    // Damage over time on one victim: stacks tick every interval until their time runs out.
    public partial class DotController : NetworkBehaviour
    {
        /// <summary>
        /// Only bleed and hemorrhage exist in this stub; the game's DotIndex also lists burn,
        /// poison, blight and others.
        /// </summary>
        public enum DotIndex { None = -1, Bleed, SuperBleed, Count }

        public partial class DotDef { public float interval; public float damageCoefficient; public DamageColorIndex damageColorIndex; public BuffDef associatedBuff; }
        public static DotDef GetDotDef(DotIndex dotIndex)
        {
            switch (dotIndex)
            {
                case DotIndex.Bleed: return new DotDef { interval = 0.25f, damageCoefficient = 0.2f, damageColorIndex = DamageColorIndex.Bleed, associatedBuff = StubGame.bleeding };
                case DotIndex.SuperBleed: return new DotDef { interval = 0.25f, damageCoefficient = 1f, damageColorIndex = DamageColorIndex.Bleed, associatedBuff = StubGame.bleeding };
                default: return new DotDef { interval = 0.2f, damageCoefficient = 0.1f, damageColorIndex = DamageColorIndex.Default };
            }
        }

        public partial class DotStack { public DotIndex dotIndex; public GameObject attackerObject; public float timer; public float damage; public DotDef dotDef; }

        public List<DotStack> dotStackList = new List<DotStack>();
        public GameObject victimObject;
        readonly float[] tickTimers = new float[(int)DotIndex.Count];

        public static void InflictDot(ref InflictDotInfo info)
        {
            if (!NetworkServer.active || info.victimObject == null || info.attackerObject == null || info.dotIndex == DotIndex.None) return;
            var victimHealth = info.victimObject.GetComponent<HealthComponent>();
            if (victimHealth == null || !victimHealth.alive) return;
            var controller = info.victimObject.GetComponent<DotController>() ?? info.victimObject.AddComponent<DotController>();
            controller.victimObject = info.victimObject;
            controller.AddDot(info);
        }

        void AddDot(InflictDotInfo info)
        {
            var def = GetDotDef(info.dotIndex);
            var attackerBody = info.attackerObject.GetComponent<CharacterBody>();
            float damage = (attackerBody != null ? attackerBody.damage : 1f) * def.damageCoefficient * info.damageMultiplier;
            if (info.totalDamage.HasValue && info.duration > 0f) damage = info.totalDamage.Value * def.interval / info.duration;
            if (info.maxStacksFromAttacker.HasValue)
            {
                var mine = dotStackList.FindAll(s => s.dotIndex == info.dotIndex && s.attackerObject == info.attackerObject);
                if (mine.Count >= info.maxStacksFromAttacker.Value)
                {
                    mine.Sort((a, b) => a.timer.CompareTo(b.timer));
                    mine[0].timer = info.duration;
                    mine[0].damage = damage;
                    return;
                }
            }
            dotStackList.Add(new DotStack { dotIndex = info.dotIndex, attackerObject = info.attackerObject, timer = info.duration, damage = damage, dotDef = def });
            var body = GetComponent<CharacterBody>();
            if (body != null && def.associatedBuff != null) body.AddBuff(def.associatedBuff);
        }

        public bool HasDotActive(DotIndex dotIndex) => dotStackList.Exists(s => s.dotIndex == dotIndex);

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            var health = GetComponent<HealthComponent>();
            var body = GetComponent<CharacterBody>();
            for (int d = 0; d < (int)DotIndex.Count; d++)
            {
                var index = (DotIndex)d;
                if (!HasDotActive(index)) { tickTimers[d] = 0f; continue; }
                var def = GetDotDef(index);
                tickTimers[d] -= dt;
                bool tick = tickTimers[d] <= 0f;
                if (tick) tickTimers[d] += def.interval;
                for (int i = dotStackList.Count - 1; i >= 0; i--)
                {
                    var stack = dotStackList[i];
                    if (stack.dotIndex != index) continue;
                    if (tick && health != null && health.alive)
                        health.TakeDamage(new DamageInfo
                        {
                            attacker = stack.attackerObject, inflictor = gameObject, damage = stack.damage, crit = false, procCoefficient = 0f,
                            position = body != null ? body.corePosition : transform.position, damageColorIndex = def.damageColorIndex,
                            damageType = DamageType.DoT, dotIndex = index
                        });
                    stack.timer -= dt;
                    if (stack.timer <= 0f)
                    {
                        dotStackList.RemoveAt(i);
                        if (body != null && def.associatedBuff != null) body.RemoveBuff(def.associatedBuff);
                    }
                }
            }
        }
    }

    public static partial class Util
    {
        /// <summary>
        /// The luck argument and the master are ignored here, whereas the game takes luck from the
        /// master and rolls once more for each point of luck, keeping the best roll, or the worst
        /// roll when luck is negative.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            return UnityEngine.Random.Range(0f, 100f) <= percentChance;
        }
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);

        public static uint PlaySound(string soundString, GameObject gameObject) =>
            string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkIdentity.StubFind(networkInstanceId);

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (gameObject == null) return false;
            var identity = gameObject.GetComponent<NetworkIdentity>();
            return identity != null ? HasEffectiveAuthority(identity) : NetworkServer.active;
        }
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity) =>
            networkIdentity != null && (networkIdentity.hasAuthority || (NetworkServer.active && networkIdentity.clientAuthorityOwner == null));

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => QuaternionSafeLookRotation(forward, Vector3.up);
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards) =>
            forward.sqrMagnitude > 1e-12f ? Quaternion.LookRotation(forward, upwards) : Quaternion.identity;
    }

    // The game's display strings by token; the language library adds its tokens here.
    public partial class Language
    {
        // English carries the stock strings the stand-ins show: the HUD's difficulty-bar segments.
        public static Language english = new Language("en") { strings = {
            ["DIFFICULTY_BAR_0"] = "Easy", ["DIFFICULTY_BAR_1"] = "Medium", ["DIFFICULTY_BAR_2"] = "Hard", ["DIFFICULTY_BAR_3"] = "Very Hard", ["DIFFICULTY_BAR_4"] = "Insane",
            ["DIFFICULTY_BAR_5"] = "Impossible", ["DIFFICULTY_BAR_6"] = "Extreme", ["DIFFICULTY_BAR_7"] = "Deadly", ["DIFFICULTY_BAR_8"] = "Endless" } };
        /// <summary>
        /// Only English exists in this stub, with the few tokens above, whereas the game loads each
        /// language's strings from its files.
        /// </summary>
        public static Language currentLanguage = english;
        public readonly string name;
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(string name) { this.name = name; }
        public static string currentLanguageName => currentLanguage.name;

        public static string GetString(string token) => GetString(token, currentLanguageName);
        public static string GetString(string token, string language)
        {
            if (string.IsNullOrEmpty(token)) return "";
            var lang = currentLanguage != null && currentLanguage.name == language ? currentLanguage : english;
            if (lang.strings.TryGetValue(token, out var s) || english.strings.TryGetValue(token, out s)) return s;
            return token;
        }
        public void SetStringByToken(string token, string localizedString) { if (token != null) strings[token] = localizedString; }
    }

    public static partial class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => StubEngine.LoadAsset(path) as T;
    }
}
