/*
 * Checks rules behind the mod's content with small setups of their own. Option sliders are
 * compared with the ranges their config entries accept. The shipped cloth data is loaded from the
 * Mastery folder next to the plugin assembly and driven through ShivClothSolver frame by frame.
 * Network hits go through the stubbed networking API; a client send is replayed on the server by
 * hand. Boss hordes and the hidden king are checked on live runs.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ShivMod.Tests.Rules
{
    // The rules under the content jobs: option ranges, cloth solving, server refusals, hordes and streak resets.
    public class ContentRulesTests
    {
        [Fact]
        public void EachSliderMatchesItsEntrysRange()
        {
            Host.Boot();
            foreach (StepSliderOption slider in ModSettingsManager.StubMods["com.shiv.character"].options.OfType<StepSliderOption>())
            {
                // Each slider's entry must carry an AcceptableValueRange<float> whose min and max
                // equal the slider's own.
                var range = Assert.IsType<AcceptableValueRange<float>>(slider.Entry.Description.AcceptableValues);
                Assert.Equal(slider.config.min, range.MinValue);
                Assert.Equal(slider.config.max, range.MaxValue);
            }
        }

        [Fact]
        public void ShippedClothLagsBehindItsAnchorThenHangsUnderItWithinItsRodsAndSurvivesAHitch()
        {
            Host.Boot();
            string path = Path.Combine(Path.GetDirectoryName(typeof(ShivPlugin).Assembly.Location), "Mastery", "cloth.json");
            var data = JsonUtility.FromJson<ShivClothData>(File.ReadAllText(path));
            var solver = new ShivClothSolver(data);
            // A 3x4 row-major transform with no rotation and a translation of x.
            static float[] At(float x) => new[] { 1f, 0f, 0f, x, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f };
            float X(int node) => solver.renderPosition[node * 3];
            var down = new ShivClothSolver.V(0f, -1f, 0f);

            solver.SetStatic(0, At(0f));
            // With the anchor at the origin, Reset must put every node at its rest position.
            solver.Reset();
            for (int i = 0; i < solver.count; i++)
                for (int axis = 0; axis < 3; axis++)
                    Assert.Equal(data.nodes[i].rest[axis], solver.renderPosition[i * 3 + axis], 3);

            // The anchor jumps 0.3 sideways: it follows at once, the hanging links lag behind.
            solver.SetStatic(0, At(0.3f));
            solver.Advance(1f / 60f, down);
            float anchorX = data.nodes[0].rest[0] + 0.3f;
            Assert.Equal(anchorX, X(0), 3);
            // After one 1/60 s frame, node 2 trails the moved anchor by more than 0.2.
            Assert.True(X(2) < anchorX - 0.2f);

            // Two seconds of frames let the chain settle: the lower node b of each rod hangs at
            // the anchor's x, below node a, within the rod's length limits.
            for (int frame = 0; frame < 120; frame++) solver.Advance(1f / 60f, down);
            for (int rod = 0; rod < data.rodA.Length; rod++)
            {
                int a = data.rodA[rod], b = data.rodB[rod];
                Assert.Equal(anchorX, X(b), 2);
                float length = Vector3.Distance(Node(solver, a), Node(solver, b));
                Assert.InRange(length, data.rodMin[rod] - 1e-3f, data.rodMax[rod] + 1e-3f);
                Assert.True(Node(solver, b).y < Node(solver, a).y);
            }

            // A 1 s hitch is capped at MaxSteps substeps, and every position must stay finite
            // afterward.
            Assert.Equal(ShivClothSolver.MaxSteps, solver.Advance(1f, down));
            Assert.True(solver.Finite());
        }

        static Vector3 Node(ShivClothSolver solver, int i) =>
            new Vector3(solver.renderPosition[i * 3], solver.renderPosition[i * 3 + 1], solver.renderPosition[i * 3 + 2]);

        static void ReceiveOnServer(StubSentMessage sent)
        {
            // Builds the message through its non-public constructor and replays the bytes it sent,
            // as the server would on receipt.
            var message = (INetMessage)System.Activator.CreateInstance(sent.type, true);
            message.Deserialize(new NetworkReader(sent.bytes));
            message.OnReceived();
        }

        [Fact]
        public void ServerRefusesFarKillingBlowHitsAndCapsClaimedKnifeDamage()
        {
            CharacterBody shiv = Host.NewRun();
            CharacterBody far = Host.Monster(shiv.footPosition + new Vector3(0f, 0f, 40f));
            // With the server flag off the send takes the client path; the recorded message is
            // then received by hand.
            NetworkServer.active = false;
            try { ShivNetwork.SendKillingBlowHit(shiv, far.mainHurtBox, false, 30f, false, far.corePosition, Vector3.zero); }
            finally { NetworkServer.active = true; }
            ReceiveOnServer(NetworkingAPI.StubSent.Last(m => m.type.Name == "KillingBlowHitMessage"));
            // At 40 m the hit is refused, so the far monster keeps full health.
            Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);

            CharacterBody near = Host.Monster(shiv.footPosition + new Vector3(0f, 0f, 4f));
            // A claimed 1000 damage is cut to 1.5x the knife's normal hit.
            float cap = shiv.damage * ShivSkillScaling.Knife(shiv) * 1.5f;
            ShivNetwork.SendKnifeHit(shiv.gameObject, 91, near.mainHurtBox, true, near.corePosition, Vector3.back, Vector3.forward, 1000f, false);
            Assert.Equal(near.healthComponent.fullHealth - cap, near.healthComponent.health, 1);
            // The same prediction reported twice is applied once.
            ShivNetwork.SendKnifeHit(shiv.gameObject, 91, near.mainHurtBox, true, near.corePosition, Vector3.back, Vector3.forward, 1000f, false);
            Assert.Equal(near.healthComponent.fullHealth - cap, near.healthComponent.health, 1);
        }

        [Fact]
        public void AHordeOfBossesCountsOnceAtItsLastMemberAndShivsDeathEndsHisStreak()
        {
            CharacterBody shiv = Host.NewRun();
            // Three bosses spaced 2 m apart, 8 m ahead, form one horde.
            CharacterBody[] horde = Enumerable.Range(0, 3).Select(i => Host.Monster(shiv.footPosition + new Vector3(i * 2f, 0f, 8f), boss: true)).ToArray();
            foreach (CharacterBody member in horde)
            {
                // The team total stays at 0 until the last member dies.
                Assert.Equal(0, ShivBossKillTracker.TeamTotal);
                member.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = shiv.gameObject, position = member.corePosition });
            }
            Assert.Equal(1, ShivBossKillTracker.TeamTotal);
            Assert.Equal(1, ShivBossKillTracker.Streak(shiv.master));

            // Shiv's death resets the streak to 0 but keeps the kill count at 1.
            shiv.healthComponent.Suicide();
            Host.Step(0.1f);
            Assert.Equal(0, ShivBossKillTracker.Streak(shiv.master));
            Assert.Equal(1, ShivBossKillTracker.Kills(shiv.master));
        }

        [Fact]
        public void HiddenKingOnlyForShivRunsByDefault()
        {
            Host.NewRun();
            // The king count before the runs; a Commando run must add none, and a new Shiv run
            // must add one.
            int kings = Host.Live<ShivHiddenKing>().Length;
            StubGame.StartRun("CommandoBody", DifficultyIndex.Rainstorm);
            Host.Step(0.2f);
            Assert.Equal(kings, Host.Live<ShivHiddenKing>().Length);
            Host.NewRun();
            Assert.Equal(kings + 1, Host.Live<ShivHiddenKing>().Length);
        }
    }
}
