/*
 * Counts boss kills per player on the server and mirrors the totals to clients. Each boss group
 * registers a discovery callback that remembers which group each spawned master belongs to and
 * whether any member is a champion. On each server-side death, player deaths and qualifying boss
 * kills go into a BossKillLedger, and the whole ledger is broadcast through ShivNetwork.
 * ApplyState replaces the local kill and streak tables from that broadcast and raises
 * onStreakTriggered for the credited player. Kills, Streak and TeamTotal read those tables rather
 * than the ledger. A new run clears all of it.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using RoR2;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv.TopBar
{
    public static class ShivBossKillTracker
    {
        private static readonly BossKillLedger ledger = new BossKillLedger();
        /// <summary>
        /// Maps each discovered boss master to its group so a death can be matched to a horde.
        /// Entries are removed as masters die.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, BossGroup> groupOf =
            new Dictionary<CharacterMaster, BossGroup>();
        private static readonly Dictionary<BossGroup, GroupInfo> groups =
            new Dictionary<BossGroup, GroupInfo>();
        /// <summary>
        /// Keyed by master network id and filled only by ApplyState.
        /// </summary>
        private static readonly Dictionary<uint, int> kills = new Dictionary<uint, int>();
        private static readonly Dictionary<uint, int> streaks = new Dictionary<uint, int>();
        private static readonly List<uint> playerIds = new List<uint>();

        private sealed class GroupInfo
        {
            public int discovered;
            public bool anyChampion;
        }

        private static bool initialized;
        public static int TeamTotal { get; private set; }
        public static event Action<CharacterMaster> onStreakTriggered;

        public static void Init()
        {
            if (initialized) return;
            // Set before subscribing so that a second call cannot attach the handlers twice.
            initialized = true;
            SubscribeDeaths();
            BossGroup.onBossGroupStartServer += OnBossGroupStartServer;
            NetworkUser.onPostNetworkUserStart += OnNetworkUserStart;
            Run.onRunStartGlobal += OnRunStart;
        }

        // Prefer onCharacterDeathServer when the game provides it; otherwise
        // fall back to onCharacterDeathGlobal.
        private static void SubscribeDeaths()
        {
            // The event is looked up by name, so this works whether or not GlobalEventManager
            // declares it. The static event is given a null target.
            var evt = typeof(GlobalEventManager).GetEvent("onCharacterDeathServer");
            if (evt != null)
            {
                evt.AddEventHandler(null, (Action<DamageReport>)OnCharacterDeathGlobal);
                ShivDebug.Log("[Shiv Top Bar] Counting deaths from GlobalEventManager.onCharacterDeathServer.");
            }
            else
            {
                GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;
                UnityEngine.Debug.LogWarning("[Shiv Top Bar] onCharacterDeathServer not found; counting deaths from onCharacterDeathGlobal.");
            }
        }

        public static int Kills(CharacterMaster master)
        {
            int value;
            return master != null && kills.TryGetValue(master.netId.Value, out value) ? value : 0;
        }

        public static int Streak(CharacterMaster master)
        {
            int value;
            return master != null && streaks.TryGetValue(master.netId.Value, out value) ? value : 0;
        }

        private static void OnRunStart(Run run)
        {
            ledger.Reset();
            groupOf.Clear();
            groups.Clear();
            kills.Clear();
            streaks.Clear();
            TeamTotal = 0;
        }

        private static void OnBossGroupStartServer(BossGroup group)
        {
            // The ContainsKey check keeps a group that starts again from gaining a second
            // discovery callback and a fresh GroupInfo.
            if (group == null || group.combatSquad == null || groups.ContainsKey(group)) return;
            var info = new GroupInfo();
            groups[group] = info;
            // The callback captures this group's info. discovered counts every master the squad
            // reports, and one champion prefab is enough to keep the whole group from counting as
            // a horde.
            group.combatSquad.onMemberDiscovered += master =>
            {
                if (master == null) return;
                info.discovered++;
                groupOf[master] = group;
                var body = master.bodyPrefab != null ? master.bodyPrefab.GetComponent<CharacterBody>() : null;
                if (body != null && body.isChampion) info.anyChampion = true;
            };
        }

        private static void OnCharacterDeathGlobal(DamageReport report)
        {
            // Only the server records anything. Clients learn the result from SendState.
            if (!NetworkServer.active || report == null || report.victimMaster == null) return;

            var victim = report.victimMaster;
            bool sync = false;
            uint trigger = 0;

            // Player deaths are recorded in the ledger.
            if (victim.playerCharacterMasterController != null)
            {
                ledger.RecordPlayerDeath(victim.netId.Value);
                sync = true;
            }

            // Groups of several members without a champion count as a horde,
            // which is complete once no other member is alive.
            BossGroup group;
            // A victim counts as a boss if it was discovered in a boss group or if the report
            // flags it as a boss.
            bool boss = groupOf.TryGetValue(victim, out group) || report.victimIsBoss;
            int groupId = 0;
            bool hordeComplete = false;
            GroupInfo info;
            // For example, a group of three non-champion members has discovered 3. The first two
            // deaths each find another member alive, so hordeComplete is false. The third death
            // gives true.
            if (group != null && groups.TryGetValue(group, out info) && info.discovered > 1 && !info.anyChampion)
            {
                groupId = group.GetInstanceID();
                hordeComplete = !AnyOtherMemberAlive(group, victim);
            }

            string bodyName = report.victimBody != null ? BodyCatalog.GetBodyName(report.victimBody.bodyIndex) : "";
            if (ShivTopBarLogic.CountsAsBossKill(bodyName, report.victimIsChampion, boss, groupId, hordeComplete))
            {
                // Kills by a minion are credited to its owner master. A non-player attacker gives
                // id 0, which is still passed to the ledger and leaves trigger 0, so no streak
                // event fires.
                var attacker = report.attackerOwnerMaster != null
                    ? report.attackerOwnerMaster : report.attackerMaster;
                uint attackerId = attacker != null && attacker.playerCharacterMasterController != null
                    ? attacker.netId.Value : 0;
                ledger.RecordBossKill(attackerId);
                trigger = attackerId;
                sync = true;
                ShivDebug.Log("[Shiv Top Bar] Boss kill: " + bodyName + (groupId != 0 ? " (horde)" : "") +
                    " by " + (attackerId != 0 ? attacker.playerCharacterMasterController.GetDisplayName() : "none") +
                    "; team " + ledger.TeamTotal);
            }

            // Removing the victim keeps groupOf from holding dead masters until the next run
            // reset.
            groupOf.Remove(victim);
            if (sync) SendState(trigger);
        }

        private static bool AnyOtherMemberAlive(BossGroup group, CharacterMaster victim)
        {
            var members = group.combatSquad.readOnlyMembersList;
            for (int i = 0; i < members.Count; i++)
            {
                var member = members[i];
                if (member == null || member == victim) continue;
                var body = member.GetBody();
                if (body != null && body.healthComponent != null && body.healthComponent.alive) return true;
            }
            return false;
        }

        private static void OnNetworkUserStart(NetworkUser user)
        {
            // A player joining mid-run receives the full state. Trigger 0 raises no streak event.
            if (NetworkServer.active && Run.instance != null) SendState(0);
        }

        private static void SendState(uint trigger)
        {
            playerIds.Clear();
            // playerIds, killArray and streakArray are parallel: index i in each describes the
            // same player.
            playerIds.AddRange(ledger.Players);
            var killArray = new int[playerIds.Count];
            var streakArray = new int[playerIds.Count];
            for (int i = 0; i < playerIds.Count; i++)
            {
                killArray[i] = ledger.Kills(playerIds[i]);
                streakArray[i] = ledger.Streak(playerIds[i]);
            }
            ShivNetwork.SendBossKillState(ledger.TeamTotal, playerIds.ToArray(), killArray, streakArray, trigger);
        }

        /// <summary>
        /// Expects masters, killCounts and streakCounts of equal length, as SendState builds them.
        /// The tables are replaced, not merged.
        /// </summary>
        public static void ApplyState(int teamTotal, uint[] masters, int[] killCounts, int[] streakCounts, uint trigger)
        {
            TeamTotal = teamTotal;
            kills.Clear();
            streaks.Clear();
            for (int i = 0; i < masters.Length; i++)
            {
                kills[masters[i]] = killCounts[i];
                streaks[masters[i]] = streakCounts[i];
            }
            if (trigger == 0 || onStreakTriggered == null) return;
            // The trigger net id is resolved to a CharacterMaster. If no object is found on this
            // side, the event is skipped.
            var networkObject = Util.FindNetworkObject(new NetworkInstanceId(trigger));
            var master = networkObject != null ? networkObject.GetComponent<CharacterMaster>() : null;
            if (master != null) onStreakTriggered(master);
        }
    }
}
