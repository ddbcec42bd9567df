// Stand-in for the host game's damage types (RoR2: DamageInfo, DamageType, DamageReport, teams): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        /// <summary>
        /// The game's DamageType carries many more flags, such as ResetCooldownsOnKill and
        /// IgniteOnHit; only these few exist in this stub.
        /// </summary>
        Generic = 0, NonLethal = 1, BypassArmor = 2, SlowOnHit = 8,
        BleedOnHit = 1024, AOE = 1u << 20, DoT = 1u << 21
    }

    [Flags]
    public enum DamageTypeExtended : uint { }

    [Flags]
    public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Special = 8 }

    // A damage type with its extended flags and the skill slot that caused it; ORs like the flags enum.
    public partial struct DamageTypeCombo : IEquatable<DamageTypeCombo>
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType; this.damageTypeExtended = damageTypeExtended; this.damageSource = damageSource;
        }
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, 0, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, 0, DamageSource.Secondary);
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo(DamageType.Generic, 0, DamageSource.Special);

        public static implicit operator DamageTypeCombo(DamageType t) => new DamageTypeCombo(t, 0, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo a, DamageType b) => new DamageTypeCombo(a.damageType | b, a.damageTypeExtended, a.damageSource);
        public bool HasFlag(DamageType flag) => (damageType & flag) == flag;
        public bool Equals(DamageTypeCombo o) => damageType == o.damageType && damageTypeExtended == o.damageTypeExtended && damageSource == o.damageSource;
        public override bool Equals(object o) => o is DamageTypeCombo c && Equals(c);
        public override int GetHashCode() => (int)damageType ^ ((int)damageSource << 24);
        public override string ToString() => damageType + "/" + damageSource;
    }

    public enum DamageColorIndex : byte
    {
        Default, Bleed, DeathMark    }

    public partial struct ProcChainMask
    {
    }

    /// <summary>
    /// The game also has Neutral (0), Lunar (3) and Void (4) teams, which have no names in this
    /// stub, though the team masks below still reserve their bits.
    /// </summary>
    public enum TeamIndex : sbyte { None = -1, Player = 1, Monster = 2, Count = 5 }

    public partial struct TeamMask
    {
        public byte a;
        public static readonly TeamMask all = new TeamMask { a = 0x1F };
        public static readonly TeamMask allButNeutral = new TeamMask { a = 0x1E };
        public bool HasTeam(TeamIndex team) => team >= 0 && team < TeamIndex.Count && (a & (1 << (int)team)) != 0;
        public void RemoveTeam(TeamIndex team) { if (team >= 0 && team < TeamIndex.Count) a &= (byte)~(1 << (int)team); }
        public static TeamMask GetEnemyTeams(TeamIndex team) { var m = allButNeutral; m.RemoveTeam(team); return m; }
    }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public bool rejected;
        public bool canRejectForce = true;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public HurtBox inflictedHurtbox;
    }

    // What one hit did, seen by the death and damage events.
    public partial class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public CharacterMaster victimMaster;
        public TeamIndex victimTeamIndex = TeamIndex.None;
        public bool victimIsElite, victimIsBoss, victimIsChampion;
        public GameObject attacker;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public CharacterMaster attackerOwnerMaster;
        public TeamIndex attackerTeamIndex = TeamIndex.None;
        public float damageDealt;
        public float combinedHealthBeforeDamage;
        public DotController.DotIndex dotType = DotController.DotIndex.None;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            dotType = damageInfo.dotIndex;
            victimBody = victim != null ? victim.body : null;
            if (victimBody != null)
            {
                victimMaster = victimBody.master;
                victimTeamIndex = victimBody.teamComponent != null ? victimBody.teamComponent.teamIndex : TeamIndex.None;
                victimIsElite = victimBody.isElite;
                victimIsBoss = victimBody.isBoss;
                victimIsChampion = victimBody.isChampion;
            }
            attacker = damageInfo.attacker;
            attackerBody = attacker != null ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody != null)
            {
                attackerMaster = attackerBody.master;
                attackerTeamIndex = attackerBody.teamComponent != null ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
                var minion = attackerMaster != null ? attackerMaster.minionOwnership : null;
                attackerOwnerMaster = minion != null ? minion.ownerMaster : null;
            }
        }
    }

    public partial class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent>[] members = NewLists();
        static List<TeamComponent>[] NewLists() { var l = new List<TeamComponent>[(int)TeamIndex.Count]; for (int i = 0; i < l.Length; i++) l[i] = new List<TeamComponent>(); return l; }

        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public CharacterBody body { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { if (_teamIndex == value) return; Unregister(); _teamIndex = value; Register(); onJoinTeamGlobal?.Invoke(this, value); }
        }

        public static event Action<TeamComponent, TeamIndex> onJoinTeamGlobal;

        void Awake() { body = GetComponent<CharacterBody>(); }
        void OnEnable() { Register(); }
        void OnDisable() { Unregister(); }
        void Register() { if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count && isActiveAndEnabled && !members[(int)_teamIndex].Contains(this)) members[(int)_teamIndex].Add(this); }
        void Unregister() { foreach (var l in members) l.Remove(this); }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) =>
            teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : new List<TeamComponent>().AsReadOnly();
        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            var t = gameObject != null ? gameObject.GetComponent<TeamComponent>() : null;
            return t != null ? t.teamIndex : TeamIndex.None;
        }
        public static void StubClear() { foreach (var l in members) l.Clear(); }
    }

    // Who may hurt whom: other teams always; the same team never (no friendly fire here).
    public static partial class FriendlyFireManager
    {
        /// <summary>
        /// In this stub, hits between members of the same team never proceed, while in the game
        /// they go through when friendly fire is on, as with the Artifact of Chaos.
        /// </summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            var team = victim != null && victim.body != null && victim.body.teamComponent != null ? victim.body.teamComponent.teamIndex : TeamIndex.None;
            return team == TeamIndex.None || attackerTeamIndex == TeamIndex.None || team != attackerTeamIndex;
        }
        public static bool ShouldSplashHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => ShouldDirectHitProceed(victim, attackerTeamIndex);
    }
}
