/*
 * Carries Shiv's Killing Blow hits, recasts and slashes, knife hits and impacts, the boss-kill
 * ledger, and movement and melee animation cues between peers, using R2API typed messages. Each
 * Send helper turns object references into NetworkInstanceIds and picks a route: applied directly
 * on the server, sent to the server, or sent to clients or to everyone. Each receiver resolves the
 * ids again, drops the message if an object is gone, and checks server state and authority so that
 * effects the owner already predicted are not played twice. The server bounds client claims by
 * distance, by damage and by sanity checks before applying them. Init has to run before any
 * message is sent or received.
 */
using System;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.SkillStates;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv
{
    // R2API typed messages for Shiv's gameplay hits, impacts and animation events.
    public static class ShivNetwork
    {
        /// <summary>
        /// Id 0 serves as the "no object" value: IsEmpty is true for it, Find returns null for it,
        /// and senders give up when their own object resolves to it.
        /// </summary>
        static readonly NetworkInstanceId None = new NetworkInstanceId(0u);
        /// <summary>
        /// Sending to both lets one broadcast reach the server and every client; the receivers then
        /// filter by server state and authority.
        /// </summary>
        const NetworkDestination Everyone = NetworkDestination.Clients | NetworkDestination.Server;

        // ---- KillingBlow gameplay events (hit / slash / recast restock).
        const float maxKillingBlowHitDistance = 25f;
        // Knife-hit authority bounds: claim slack added to the target body's own radius
        // (squared on the server), and the per-hit damage cap as a multiple of the skill's
        // server-authoritative damage.
        const float maxKnifeHitSlack = 10f;
        /// <summary>
        /// Example: if the attacker's damage is 12 and the knife scaling returns 2, a claimed hit
        /// is capped at 12 * 2 * 1.5 = 36.
        /// </summary>
        const float maxKnifeDamageRatio = 1.5f;

        /// <summary>
        /// Guards Init, so repeated calls register each message type only once.
        /// </summary>
        static bool registered;

        /// <summary>
        /// Each peer that sends or receives these types needs them registered. The flag makes later
        /// calls no-ops.
        /// </summary>
        public static void Init()
        {
            if (registered) return;
            registered = true;
            NetworkingAPI.RegisterMessageType<KillingBlowHitMessage>();
            NetworkingAPI.RegisterMessageType<KillingBlowRecastMessage>();
            NetworkingAPI.RegisterMessageType<KillingBlowSlashMessage>();
            NetworkingAPI.RegisterMessageType<KnifeImpactMessage>();
            NetworkingAPI.RegisterMessageType<KnifeHitMessage>();
            NetworkingAPI.RegisterMessageType<BossKillStateMessage>();
            NetworkingAPI.RegisterMessageType<MovementAnimationMessage>();
            NetworkingAPI.RegisterMessageType<MeleeImpactMessage>();
        }

        /// <summary>
        /// Returns None when the object is null or has no NetworkIdentity. Callers treat that as
        /// "cannot be addressed over the network".
        /// </summary>
        static NetworkInstanceId NetId(GameObject gameObject)
        {
            var identity = gameObject != null ? gameObject.GetComponent<NetworkIdentity>() : null;
            return identity != null ? identity.netId : None;
        }

        /// <summary>
        /// An empty id short-circuits to null without a lookup.
        /// </summary>
        static GameObject Find(NetworkInstanceId id)
        {
            return id.IsEmpty() ? null : Util.FindNetworkObject(id);
        }

        /// <summary>
        /// Null when the id is empty, the object cannot be found, or it has no CharacterBody.
        /// </summary>
        static CharacterBody FindBody(NetworkInstanceId id)
        {
            var gameObject = Find(id);
            return gameObject != null ? gameObject.GetComponent<CharacterBody>() : null;
        }

        // ---- KillingBlow application plumbing.
        public static void SendKillingBlowHit(
            CharacterBody attacker,
            HurtBox hurtBox,
            bool execute,
            float damage,
            bool crit,
            Vector3 position,
            Vector3 force)
        {
            // A hit with no attacker, no hurt box or no health component is dropped on every peer.
            if (attacker == null || hurtBox == null || hurtBox.healthComponent == null) return;

            // On the server, including a host, the hit is applied immediately without a message
            // round-trip or the distance check that remote claims go through.
            if (NetworkServer.active)
            {
                KillingBlow.ServerApplyHit(attacker, hurtBox.healthComponent, execute, damage, crit, position, force);
                return;
            }

            // A client sends ids rather than references. If either side has no NetworkIdentity,
            // the hit is silently lost.
            var attackerId = NetId(attacker.gameObject);
            var victimId = NetId(hurtBox.healthComponent.gameObject);
            if (attackerId.IsEmpty() || victimId.IsEmpty()) return;
            new KillingBlowHitMessage(attackerId, victimId, execute, damage, crit, position, force)
                .Send(NetworkDestination.Server);
        }

        /// <summary>
        /// Server-only. The recast is granted on whichever peer holds authority over the attacker.
        /// </summary>
        public static void GrantKillingBlowRecastServer(CharacterBody attacker)
        {
            if (!NetworkServer.active || attacker == null) return;

            // A body the server itself controls, such as the host's, gets the recast directly.
            if (attacker.hasEffectiveAuthority)
            {
                KillingBlow.GrantRecastLocal(attacker);
                return;
            }

            // Without a NetworkIdentity there is no way to address the owner, so nothing is
            // granted.
            var identity = attacker.GetComponent<NetworkIdentity>();
            if (identity == null) return;
            var message = new KillingBlowRecastMessage(identity.netId);
            // Targets only the owning connection when one is known; otherwise every client gets it
            // and the receiver keeps it only where the body has authority.
            if (identity.clientAuthorityOwner != null) message.Send(identity.clientAuthorityOwner);
            else message.Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Broadcast to everyone. The server plays the sound and peers without authority play the
        /// slash, while the owner has already predicted both.
        /// </summary>
        public static void SendKillingBlowSlash(CharacterBody attacker, bool blendFromLeap)
        {
            var attackerId = attacker != null ? NetId(attacker.gameObject) : None;
            if (attackerId.IsEmpty()) return;
            new KillingBlowSlashMessage(attackerId, blendFromLeap).Send(Everyone);
        }

        /// <summary>
        /// Client-to-server knife hit. The target hurt box travels as the victim's network id plus
        /// its index in the victim's HurtBoxGroup, because a HurtBox reference cannot be sent
        /// directly.
        /// </summary>
        public static void SendKnifeHit(GameObject attacker, ushort predictionId, HurtBox hurtBox, bool hitBody,
            Vector3 point, Vector3 normal, Vector3 incoming, float damage, bool crit)
        {
            var attackerId = NetId(attacker);
            if (attackerId.IsEmpty()) return;
            var rootId = hurtBox != null && hurtBox.healthComponent != null ? NetId(hurtBox.healthComponent.gameObject) : None;
            // -1 when there is no victim root. It can also be -1 when the hurt box is not in its
            // group, and the server then falls back to the main hurt box.
            short index = !rootId.IsEmpty() ? (short)IndexInGroup(hurtBox) : (short)-1;
            new KnifeHitMessage(attackerId, predictionId, rootId, index, hitBody, point, normal, incoming, damage, crit)
                .Send(NetworkDestination.Server);
        }

        // Projectile impacts that never arrived as a client hit message (server authority or
        // no authoritative client on the firing side).
        public static void BroadcastKnifeImpact(Vector3 point, Vector3 normal, Vector3 incoming,
            HurtBox hurtBox, bool hitBody, bool enemy, GameObject shownBy)
        {
            // Only the server resolves these impacts, so clients never broadcast them.
            if (!NetworkServer.active) return;
            var rootId = hurtBox != null && hurtBox.healthComponent != null ? NetId(hurtBox.healthComponent.gameObject) : None;
            short index = !rootId.IsEmpty() ? (short)IndexInGroup(hurtBox) : (short)-1;
            // Records which body's owner should skip the impact, because that owner drew it at
            // fire time.
            var shownById = shownBy != null ? NetId(shownBy) : None;
            new KnifeImpactMessage(point, normal, incoming, rootId, index, hitBody, enemy, shownById)
                .Send(NetworkDestination.Clients);
        }

        /// <summary>
        /// Rebuilds a hurt box from a victim id and group index. It returns null only when no
        /// CharacterBody is found. A missing group or an index outside the array (for example -1,
        /// or 5 in a 3-entry group) falls back to mainHurtBox.
        /// </summary>
        static HurtBox FindHurtBox(NetworkInstanceId root, short index)
        {
            var bodyObject = Find(root);
            var characterBody = bodyObject != null ? bodyObject.GetComponent<CharacterBody>() : null;
            if (characterBody == null) return null;
            var group = characterBody.modelLocator != null && characterBody.modelLocator.modelTransform != null
                ? characterBody.modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            if (group != null && group.hurtBoxes != null && index >= 0 && index < group.hurtBoxes.Length)
                return group.hurtBoxes[index];
            return characterBody.mainHurtBox;
        }

        /// <summary>
        /// Inverse of FindHurtBox. Array.IndexOf returns the position in the victim's HurtBoxGroup,
        /// or -1 when the box, body, model or group is missing.
        /// </summary>
        static int IndexInGroup(HurtBox hurtBox)
        {
            if (hurtBox == null || hurtBox.healthComponent == null) return -1;
            var body = hurtBox.healthComponent.body;
            var group = body != null && body.modelLocator != null && body.modelLocator.modelTransform != null
                ? body.modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : null;
            return group != null && group.hurtBoxes != null ? Array.IndexOf(group.hurtBoxes, hurtBox) : -1;
        }

        // ---- Boss kill ledger. Only the server sends it.
        public static void SendBossKillState(int teamTotal, uint[] masters, int[] kills, int[] streaks, uint trigger)
        {
            // Clients apply the ledger from this message; the server already holds it.
            if (!NetworkServer.active) return;
            new BossKillStateMessage(teamTotal, masters, kills, streaks, trigger).Send(NetworkDestination.Clients);
        }

        // ---- Deadlock movement animation. Movement stays owner-predicted; these compact
        // events keep the same motion visible on the other peers.
        public static void SendMovementAnimation(CharacterBody body, ShivDeadlockMovement.AnimationSnapshot snapshot)
        {
            // Movement itself is predicted by the owner; only the animation snapshot is broadcast,
            // and the owner ignores its own copy on receive.
            var id = body != null ? NetId(body.gameObject) : None;
            if (id.IsEmpty()) return;
            new MovementAnimationMessage(id, snapshot).Send(Everyone);
        }

        public static void SendMeleeImpact(CharacterBody body, bool heavy, Vector3[] points)
        {
            var id = body != null ? NetId(body.gameObject) : None;
            // Nothing is sent for an empty point list, so receivers never see a zero-point impact
            // from this path.
            if (id.IsEmpty() || points == null || points.Length == 0) return;
            new MeleeImpactMessage(id, heavy, points).Send(Everyone);
        }

        /// <summary>
        /// Hit claim from a client, validated and applied by the server. Serialize and Deserialize
        /// must keep the same field order and types, or every later field is misread.
        /// </summary>
        sealed class KillingBlowHitMessage : INetMessage
        {
            NetworkInstanceId attacker;
            NetworkInstanceId victim;
            bool execute;
            bool crit;
            float damage;
            Vector3 position;
            Vector3 force;

            /// <summary>
            /// The parameterless constructor is what R2API uses to create an empty instance before
            /// Deserialize fills it.
            /// </summary>
            public KillingBlowHitMessage() {}
            public KillingBlowHitMessage(NetworkInstanceId attacker, NetworkInstanceId victim, bool execute,
                float damage, bool crit, Vector3 position, Vector3 force)
            {
                this.attacker = attacker;
                this.victim = victim;
                this.execute = execute;
                this.damage = damage;
                this.crit = crit;
                this.position = position;
                this.force = force;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(attacker);
                writer.Write(victim);
                writer.Write(execute);
                writer.Write(damage);
                writer.Write(crit);
                writer.Write(position);
                writer.Write(force);
            }

            public void Deserialize(NetworkReader reader)
            {
                attacker = reader.ReadNetworkId();
                victim = reader.ReadNetworkId();
                execute = reader.ReadBoolean();
                damage = reader.ReadSingle();
                crit = reader.ReadBoolean();
                position = reader.ReadVector3();
                force = reader.ReadVector3();
            }

            /// <summary>
            /// Only the server acts on this. A client receiving it does nothing.
            /// </summary>
            public void OnReceived()
            {
                if (!NetworkServer.active) return;
                var attackerBody = FindBody(attacker);
                var victimObject = Find(victim);
                var healthComponent = victimObject != null ? victimObject.GetComponent<HealthComponent>() : null;
                // Rejects a vanished or dead attacker, an attacker without a ShivRageController,
                // and NaN or negative damage.
                if (attackerBody == null || healthComponent == null || attackerBody.healthComponent == null
                    || !attackerBody.healthComponent.alive
                    || attackerBody.GetComponent<ShivRageController>() == null
                    || float.IsNaN(damage) || damage < 0f)
                    return;

                // Uses the body's core position when there is one, otherwise the victim object's
                // transform.
                Vector3 victimPosition = healthComponent.body != null
                    ? healthComponent.body.corePosition : healthComponent.transform.position;
                // Compares squared distances to avoid a square root. The limit 25 becomes 625, so
                // a victim 30 units away (900) is rejected and one 20 away (400) passes.
                if ((victimPosition - attackerBody.corePosition).sqrMagnitude > maxKillingBlowHitDistance * maxKillingBlowHitDistance)
                {
                    Debug.LogWarning("[Shiv Network] Rejected a Killing Blow hit: target too far from the attacker on the server.");
                    return;
                }

                // Position and force are used as the client sent them; only attacker, victim,
                // damage sign and distance are checked.
                KillingBlow.ServerApplyHit(attackerBody, healthComponent, execute, damage, crit, position, force);
            }
        }

        sealed class KillingBlowRecastMessage : INetMessage
        {
            NetworkInstanceId attacker;
            public KillingBlowRecastMessage() {}
            public KillingBlowRecastMessage(NetworkInstanceId attacker) { this.attacker = attacker; }
            public void Serialize(NetworkWriter writer) { writer.Write(attacker); }
            public void Deserialize(NetworkReader reader) { attacker = reader.ReadNetworkId(); }
            /// <summary>
            /// When the recast is broadcast to all clients, only the peer with authority over the
            /// body applies it; everyone else ignores it.
            /// </summary>
            public void OnReceived()
            {
                var body = FindBody(attacker);
                if (body != null && body.hasEffectiveAuthority) KillingBlow.GrantRecastLocal(body);
            }
        }

        sealed class KillingBlowSlashMessage : INetMessage
        {
            NetworkInstanceId attacker;
            bool blendFromLeap;
            public KillingBlowSlashMessage() {}
            public KillingBlowSlashMessage(NetworkInstanceId attacker, bool blendFromLeap)
            {
                this.attacker = attacker;
                this.blendFromLeap = blendFromLeap;
            }
            public void Serialize(NetworkWriter writer)
            {
                writer.Write(attacker);
                writer.Write(blendFromLeap);
            }
            public void Deserialize(NetworkReader reader)
            {
                attacker = reader.ReadNetworkId();
                blendFromLeap = reader.ReadBoolean();
            }
            /// <summary>
            /// Runs on every peer, including the owning client, which only reaches the authority
            /// check and skips it.
            /// </summary>
            public void OnReceived()
            {
                var body = FindBody(attacker);
                if (body == null) return;
                // The owning client predicted this cue at the swing:
                // the server plays the sound and other peers play the slash here.
                if (NetworkServer.active) ShivKillingBlowSfx.OnSlash(body);
                // Every peer without authority plays the slash. That includes the host when the
                // attacker belongs to a remote client.
                if (!body.hasEffectiveAuthority) KillingBlow.PlayRemoteSlash(body, blendFromLeap);
            }
        }

        // Impacts the server itself resolved. The predicting client drew these at fire time;
        // everyone else reconstructs the same impact.
        sealed class KnifeImpactMessage : INetMessage
        {
            Vector3 point;
            Vector3 normal;
            Vector3 incoming;
            NetworkInstanceId root;
            NetworkInstanceId shownBy;
            short hurtBoxIndex;
            bool hitBody;
            bool enemy;

            public KnifeImpactMessage() {}
            public KnifeImpactMessage(Vector3 point, Vector3 normal, Vector3 incoming, NetworkInstanceId root,
                short hurtBoxIndex, bool hitBody, bool enemy, NetworkInstanceId shownBy)
            {
                this.point = point;
                this.normal = normal;
                this.incoming = incoming;
                this.root = root;
                this.hurtBoxIndex = hurtBoxIndex;
                this.hitBody = hitBody;
                this.enemy = enemy;
                this.shownBy = shownBy;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(point);
                writer.Write(normal);
                writer.Write(incoming);
                writer.Write(root);
                writer.Write(hurtBoxIndex);
                writer.Write(hitBody);
                writer.Write(enemy);
                writer.Write(shownBy);
            }

            public void Deserialize(NetworkReader reader)
            {
                point = reader.ReadVector3();
                normal = reader.ReadVector3();
                incoming = reader.ReadVector3();
                root = reader.ReadNetworkId();
                hurtBoxIndex = reader.ReadInt16();
                hitBody = reader.ReadBoolean();
                enemy = reader.ReadBoolean();
                shownBy = reader.ReadNetworkId();
            }

            public void OnReceived()
            {
                // The host already showed the impact when it resolved it, so it returns here.
                if (NetworkServer.active) return;
                var owner = FindBody(shownBy);
                if (owner != null && owner.hasEffectiveAuthority) return; // local prediction already drew it
                // Unlike the knife-hit path, an index of -1 gives a null hurt box here instead of
                // falling back to the main hurt box.
                HurtBox hurtBox = !root.IsEmpty() && hurtBoxIndex >= 0 ? FindHurtBox(root, hurtBoxIndex) : null;
                ShivKnifeVisuals.ShowRemoteImpact(point, normal, incoming, hurtBox, hitBody, enemy);
            }
        }

        /// <summary>
        /// Knife hit claimed by a client. The server checks it, caps it and hands it to the impact
        /// logic together with the client's prediction id.
        /// </summary>
        sealed class KnifeHitMessage : INetMessage
        {
            NetworkInstanceId attacker;
            NetworkInstanceId root;
            ushort predictionId;
            short hurtBoxIndex;
            bool hitBody;
            bool crit;
            Vector3 point;
            Vector3 normal;
            Vector3 incoming;
            float damage;

            public KnifeHitMessage() {}
            public KnifeHitMessage(NetworkInstanceId attacker, ushort predictionId, NetworkInstanceId root,
                short hurtBoxIndex, bool hitBody, Vector3 point, Vector3 normal, Vector3 incoming,
                float damage, bool crit)
            {
                this.attacker = attacker;
                this.predictionId = predictionId;
                this.root = root;
                this.hurtBoxIndex = hurtBoxIndex;
                this.hitBody = hitBody;
                this.point = point;
                this.normal = normal;
                this.incoming = incoming;
                this.damage = damage;
                this.crit = crit;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(attacker);
                writer.Write(predictionId);
                writer.Write(root);
                writer.Write(hurtBoxIndex);
                writer.Write(hitBody);
                writer.Write(point);
                writer.Write(normal);
                writer.Write(incoming);
                writer.Write(damage);
                writer.Write(crit);
            }

            public void Deserialize(NetworkReader reader)
            {
                attacker = reader.ReadNetworkId();
                predictionId = reader.ReadUInt16();
                root = reader.ReadNetworkId();
                hurtBoxIndex = reader.ReadInt16();
                hitBody = reader.ReadBoolean();
                point = reader.ReadVector3();
                normal = reader.ReadVector3();
                incoming = reader.ReadVector3();
                damage = reader.ReadSingle();
                crit = reader.ReadBoolean();
            }

            public void OnReceived()
            {
                // Only the server accepts knife hits.
                if (!NetworkServer.active) return;
                var attackerBody = FindBody(attacker);
                // NaN and negative claims are rejected outright. An infinite claim passes this
                // check but is reduced to the cap below.
                if (attackerBody == null || attackerBody.GetComponent<ShivRageController>() == null || float.IsNaN(damage) || damage < 0f) return;

                // Cap the claimed damage at a multiple of the skill's server-side damage.
                damage = Mathf.Min(damage, attackerBody.damage * ShivSkillScaling.Knife(attackerBody) * maxKnifeDamageRatio);

                // Stays null for world hits or when no victim id was sent; the impact is then
                // handled without body damage.
                HurtBox hurtBox = null;
                if (hitBody && !root.IsEmpty())
                {
                    // Here an index of -1 resolves to the victim's main hurt box.
                    hurtBox = FindHurtBox(root, hurtBoxIndex);
                    var victimBody = hurtBox != null && hurtBox.healthComponent != null ? hurtBox.healthComponent.body : null;
                    if (victimBody != null)
                    {
                        // Example: a victim of radius 1.5 gives slack 11.5, so a claimed point
                        // more than 11.5 units from its core (squared 132.25) drops the body hit.
                        float slack = maxKnifeHitSlack + victimBody.radius;
                        if ((victimBody.corePosition - point).sqrMagnitude > slack * slack)
                        {
                            Debug.LogWarning("[Shiv Network] Rejected a knife hit: target too far from the hit point on the server.");
                            hurtBox = null; // still obey the client's impact (world), just without the body damage
                        }
                    }
                }

                // The prediction id is passed through so the server-side handling can match this
                // hit to the client's predicted projectile.
                ShivKnifeImpact.ServerReceiveClientHit(attackerBody.gameObject, predictionId, hurtBox, hitBody, point, normal, incoming, damage, crit);
            }
        }

        /// <summary>
        /// Server-to-client snapshot of the boss-kill ledger as parallel arrays indexed by entry.
        /// The empty-array defaults let a default-constructed message serialize zero entries.
        /// </summary>
        sealed class BossKillStateMessage : INetMessage
        {
            int teamTotal;
            uint[] masters = new uint[0];
            int[] kills = new int[0];
            int[] streaks = new int[0];
            uint trigger;

            public BossKillStateMessage() {}
            public BossKillStateMessage(int teamTotal, uint[] masters, int[] kills, int[] streaks, uint trigger)
            {
                this.teamTotal = teamTotal;
                this.masters = masters;
                this.kills = kills;
                this.streaks = streaks;
                this.trigger = trigger;
            }

            public void Serialize(NetworkWriter writer)
            {
                writer.Write(teamTotal);
                writer.Write(trigger);
                // The entry count comes from masters, and kills and streaks are read at the same
                // indices, so both must be at least as long as masters.
                writer.Write(masters.Length);
                for (int i = 0; i < masters.Length; i++)
                {
                    writer.Write(masters[i]);
                    writer.Write(kills[i]);
                    writer.Write(streaks[i]);
                }
            }

            public void Deserialize(NetworkReader reader)
            {
                teamTotal = reader.ReadInt32();
                trigger = reader.ReadUInt32();
                // The count read from the wire is clamped to 0..64, so a negative count yields
                // empty arrays.
                int length = Mathf.Clamp(reader.ReadInt32(), 0, 64);
                masters = new uint[length];
                kills = new int[length];
                streaks = new int[length];
                for (int i = 0; i < length; i++)
                {
                    masters[i] = reader.ReadUInt32();
                    kills[i] = reader.ReadInt32();
                    streaks[i] = reader.ReadInt32();
                }
            }

            public void OnReceived()
            {
                // Runs on every client; the server never receives this message because it is sent
                // only to clients.
                ShivBossKillTracker.ApplyState(teamTotal, masters, kills, streaks, trigger);
            }
        }

        /// <summary>
        /// Animation-only snapshot of one body's movement. The owner keeps running its own
        /// prediction, and peers without authority apply this copy.
        /// </summary>
        sealed class MovementAnimationMessage : INetMessage
        {
            NetworkInstanceId owner;
            ShivDeadlockMovement.AnimationSnapshot snapshot;

            public MovementAnimationMessage() {}
            public MovementAnimationMessage(NetworkInstanceId owner, ShivDeadlockMovement.AnimationSnapshot snapshot)
            {
                this.owner = owner;
                this.snapshot = snapshot;
            }

            /// <summary>
            /// Five bytes and one float per snapshot. Deserialize must read the same fields in the
            /// same order.
            /// </summary>
            public void Serialize(NetworkWriter writer)
            {
                writer.Write(owner);
                writer.Write(snapshot.flags);
                writer.Write(snapshot.triggers);
                writer.Write(snapshot.dashDirection);
                writer.Write(snapshot.slideKind);
                writer.Write(snapshot.mantleKind);
                writer.Write(snapshot.mantleSpeed);
            }

            public void Deserialize(NetworkReader reader)
            {
                owner = reader.ReadNetworkId();
                snapshot.flags = reader.ReadByte();
                snapshot.triggers = reader.ReadByte();
                snapshot.dashDirection = reader.ReadByte();
                snapshot.slideKind = reader.ReadByte();
                snapshot.mantleKind = reader.ReadByte();
                snapshot.mantleSpeed = reader.ReadSingle();
            }

            public void OnReceived()
            {
                var bodyObject = Find(owner);
                if (bodyObject == null) return;
                var movement = bodyObject.GetComponent<ShivDeadlockMovement>();
                var characterBody = bodyObject.GetComponent<CharacterBody>();
                // The owner ignores the echo of its own snapshot, because Everyone also reaches
                // it.
                if (movement != null && characterBody != null && !characterBody.hasEffectiveAuthority)
                    movement.ApplyRemoteAnimation(snapshot);
            }
        }

        /// <summary>
        /// Melee impact points for display on peers without authority. At most maxPoints points
        /// travel in one message.
        /// </summary>
        sealed class MeleeImpactMessage : INetMessage
        {
            const int maxPoints = 4;
            NetworkInstanceId owner;
            bool heavy;
            Vector3[] points;

            public MeleeImpactMessage() {}
            public MeleeImpactMessage(NetworkInstanceId owner, bool heavy, Vector3[] points)
            {
                this.owner = owner;
                this.heavy = heavy;
                this.points = points;
            }

            public void Serialize(NetworkWriter writer)
            {
                // Extra points are dropped. For example, 6 points send a count byte of 4 and the
                // first 4 points.
                int count = Math.Min(points.Length, maxPoints);
                writer.Write(owner);
                writer.Write(heavy);
                writer.Write((byte)count);
                for (int i = 0; i < count; i++) writer.Write(points[i]);
            }

            public void Deserialize(NetworkReader reader)
            {
                owner = reader.ReadNetworkId();
                heavy = reader.ReadBoolean();
                // The count is capped again on read, so an array of more than 4 points is never
                // allocated from a received count.
                int count = Math.Min((int)reader.ReadByte(), maxPoints);
                points = new Vector3[count];
                for (int i = 0; i < count; i++) points[i] = reader.ReadVector3();
            }

            public void OnReceived()
            {
                var bodyObject = Find(owner);
                if (bodyObject == null) return;
                var characterBody = bodyObject.GetComponent<CharacterBody>();
                // The owner already played its impact when swinging, so only other peers play it
                // here.
                if (characterBody == null || characterBody.hasEffectiveAuthority) return;
                ShivMeleeSwing.PlayImpact(bodyObject, heavy, points);
            }
        }
    }
}
