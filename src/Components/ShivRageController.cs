using R2API;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Shiv's Rage passive. Damage Shiv deals fills the meter; a full meter gives 8% more damage
    /// and empowers the skills that read IsEnraged. After 12 s without dealing damage the meter
    /// drains. The server owns the meter; clients read it back from the sync buffs.
    /// </summary>
    public class ShivRageController : MonoBehaviour
    {
        public const float maxRage = 100f;
        /// <summary>
        /// Rage per 100% of Shiv's damage stat dealt. A Busted Flush blast with all six pellets
        /// (6 x 55%) adds 16.5, so about six blasts fill the meter.
        /// </summary>
        public const float rageGainPerDamageStat = 5f;
        /// <summary>
        /// One hit adds at most a fifth of the meter, so a single huge hit (an execute deals a
        /// hundred times the target's health) does not fill it on its own; FillRage does that.
        /// </summary>
        public const float maxGainPerHit = 20f;
        public const float damageBonus = 0.08f;
        public const float decayDelay = 12f;
        /// <summary>
        /// Once decay starts, a full meter empties in 5 s.
        /// </summary>
        public const float decayPerSecond = 20f;
        /// <summary>
        /// The meter replicates as rageSyncBuff stacks in hundredths: 0 to 100.
        /// </summary>
        private const int rageSyncStacks = 100;
        private const string fullStartEvent = "Play_Shiv_Rage_Full_Start";
        private const string fullEndEvent = "Play_Shiv_Rage_Full_End";

        private static bool hooksInstalled;

        private CharacterBody body;
        private float rage;
        private float lastDamageDealtTime = float.NegativeInfinity;
        private int syncedStacks = -1;
        private bool syncedFull;

        /// <summary>
        /// 0 to 1. The server returns the exact meter; clients rebuild it from the sync buff, in
        /// steps of one hundredth.
        /// </summary>
        public float RageFraction => NetworkServer.active || body == null || ShivBuffs.rageSyncBuff == null
            ? rage / maxRage
            : body.GetBuffCount(ShivBuffs.rageSyncBuff) / (float)rageSyncStacks;

        /// <summary>
        /// Full Rage. Clients read the full-Rage buff, which the server keeps on exactly while the
        /// meter is full.
        /// </summary>
        public bool IsEnraged => NetworkServer.active || body == null || ShivBuffs.fullRageVisualBuff == null
            ? rage >= maxRage
            : body.HasBuff(ShivBuffs.fullRageVisualBuff);

        /// <summary>
        /// Installs the damage-dealt and stat hooks once, however many times it runs.
        /// </summary>
        public static void Init()
        {
            if (hooksInstalled) return;
            hooksInstalled = true;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        // Server only: credits the attacker's meter with the damage the hit actually dealt.
        private static void OnServerDamageDealt(DamageReport report)
        {
            CharacterBody attacker = report != null ? report.attackerBody : null;
            if (attacker == null || report.victimBody == attacker) return;
            ShivRageController controller = attacker.GetComponent<ShivRageController>();
            if (controller == null || float.IsNaN(report.damageDealt) || report.damageDealt <= 0f) return;
            float gain = report.damageDealt / Mathf.Max(1f, attacker.damage) * rageGainPerDamageStat;
            controller.AddRage(Mathf.Min(gain, maxGainPerHit));
        }

        // The buff is replicated, so the bonus shows in the damage stat on every machine.
        private static void OnGetStatCoefficients(CharacterBody sender, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (sender != null && ShivBuffs.fullRageVisualBuff != null && sender.HasBuff(ShivBuffs.fullRageVisualBuff))
            {
                args.damageMultAdd += damageBonus;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Server only. Dealing damage also restarts the 12 s before decay.
        /// </summary>
        public void AddRage(float amount)
        {
            if (!NetworkServer.active || amount <= 0f) return;
            rage = Mathf.Min(maxRage, rage + amount);
            lastDamageDealtTime = Time.fixedTime;
            Sync();
        }

        /// <summary>
        /// Server only. A Killing Blow execute fills the meter at once.
        /// </summary>
        public void FillRage()
        {
            if (!NetworkServer.active) return;
            rage = maxRage;
            lastDamageDealtTime = Time.fixedTime;
            Sync();
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (rage > 0f && Time.fixedTime - lastDamageDealtTime >= decayDelay)
            {
                rage = Mathf.Max(0f, rage - decayPerSecond * Time.fixedDeltaTime);
            }
            Sync();
        }

        // Writes the meter into the sync buffs, and plays the start or end sound when full Rage
        // turns on or off. Unchanged counts are skipped to avoid redundant network updates.
        private void Sync()
        {
            if (body == null) return;
            bool full = rage >= maxRage;
            // A meter short of full never rounds up to the full count, so clients agree with the
            // server on IsEnraged.
            int stacks = rage > 0f ? Mathf.Clamp(Mathf.CeilToInt(rage / maxRage * rageSyncStacks), 1, full ? rageSyncStacks : rageSyncStacks - 1) : 0;
            if (stacks != syncedStacks && ShivBuffs.rageSyncBuff != null)
            {
                syncedStacks = stacks;
                body.SetBuffCount(ShivBuffs.rageSyncBuff.buffIndex, stacks);
            }
            if (full == syncedFull) return;
            syncedFull = full;
            // The buff carries the damage bonus and starts the full-Rage visuals.
            if (ShivBuffs.fullRageVisualBuff != null) body.SetBuffCount(ShivBuffs.fullRageVisualBuff.buffIndex, full ? 1 : 0);
            PlaySound(full ? fullStartEvent : fullEndEvent);
            ShivDebug.Log("[Shiv Rage] Full Rage " + (full ? "started." : "ended."));
        }

        // The events ShivRageSfx registers, emitted from the body to every client.
        private void PlaySound(string eventName)
        {
            if (!ShivRageSfx.Ready) return;
            NetworkSoundEventIndex index = NetworkSoundEventCatalog.FindNetworkSoundEventIndex(eventName);
            if (index == NetworkSoundEventIndex.Invalid) return;
            EntitySoundManager.EmitSoundServer(index, gameObject);
        }
    }
}
