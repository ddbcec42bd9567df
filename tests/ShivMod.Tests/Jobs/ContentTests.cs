/*
 * Checks the plug-in's content and side systems: tokens and settings, Risk of Options, the boss
 * kill ledger, sound banks and manifests, effects, skins, mastery, the Hidden King, network
 * messages, lobby voice lines and log output. Most tests run in-process through Host and the
 * stubs. Those about the config file or starting without a library launch the example host as its
 * own process with a fresh temp config folder, and compare its printed output across starts. The
 * plug-in is booted once per process, so any test that changes a shared config entry or setting
 * restores it in a finally block. SoundModules maps every shipped sound event id to its module,
 * and several tests use that map to judge which modules were heard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using ShivMod.Survivors.Shiv;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.SkillStates;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace ShivMod.Tests.Jobs
{
    // Strings, settings, options, boss kills, sounds, effects, skins, mastery, Hidden King, network, lobby, logs.
    public class ContentTests
    {
        /// <summary>
        /// One ConfigFile for the whole test process; every change made through it outlives the
        /// test unless restored.
        /// </summary>
        static ConfigFile Cfg => ShivPlugin.instance.Config;

        // Every sound event the mod ships, by its module (the manifest it comes from).
        internal static Dictionary<uint, string> SoundModules()
        {
            // Walks every embedded resource ending in Manifest.json and reads its "clips" array.
            var asm = typeof(ShivPlugin).Assembly;
            var map = new Dictionary<uint, string>();
            foreach (string name in asm.GetManifestResourceNames().Where(n => n.EndsWith("Manifest.json")))
            {
                using var stream = asm.GetManifestResourceStream(name);
                // The module is the run of word characters before "Manifest.json", so a resource
                // "a.b.ShivKnifeSfxManifest.json" gives "ShivKnifeSfx".
                string module = Regex.Match(name, @"(\w+)Manifest\.json$").Groups[1].Value;
                foreach (var clip in JsonDocument.Parse(stream).RootElement.GetProperty("clips").EnumerateArray())
                    map[clip.GetProperty("eventId").GetUInt32()] = module;
            }
            return map;
        }

        /// <summary>
        /// The example host writes the config file into the given folder under the plug-in's GUID
        /// name.
        /// </summary>
        static string ExampleCfg(string dir) => File.ReadAllText(Path.Combine(dir, "com.shiv.character.cfg"));

        /// <summary>
        /// Each call makes a new empty folder, so a first start always writes the config file from
        /// defaults.
        /// </summary>
        static string NewDir() => Directory.CreateTempSubdirectory("shiv-D-").FullName;

        [Fact]
        public void Job02_TokensAnswerAndKnifeAndSlicePercentagesFollowTheDamageSettings()
        {
            Host.Boot();
            Assert.Equal("Shiv", RoR2.Language.GetString("SHIV_SHIV_NAME"));
            Assert.Equal("Gilded Rage", RoR2.Language.GetString("SHIV_SHIV_MASTERY_SKIN_NAME"));
            // The defaults 2.2 and 7.2 appear in the descriptions as 220% and 720%.
            Assert.Contains("220% damage", RoR2.Language.GetString("SHIV_SHIV_SECONDARY_SERRATED_KNIVES_DESCRIPTION"));
            Assert.Contains("720% damage", RoR2.Language.GetString("SHIV_SHIV_UTILITY_SLICE_AND_DICE_DESCRIPTION"));
            // Binding an existing section and key returns the plug-in's entry; the default of 0
            // given here is not used.
            var knife = Cfg.Bind("Shiv Balance", "Serrated Knives damage", 0f, "");
            var slice = Cfg.Bind("Shiv Balance", "Slice and Dice damage", 0f, "");
            try
            {
                knife.Value = 3.05f;
                slice.Value = 5f;
                // Rebuilding the tokens from the current values gives 3.05 → 305% and 5 → 500%.
                ShivTokens.Init();
                Assert.Contains("305% damage", RoR2.Language.GetString("SHIV_SHIV_SECONDARY_SERRATED_KNIVES_DESCRIPTION"));
                Assert.Contains("500% damage", RoR2.Language.GetString("SHIV_SHIV_UTILITY_SLICE_AND_DICE_DESCRIPTION"));
            }
            finally
            {
                // Resets both values to their defaults and rebuilds the tokens, so later tests
                // read 220% and 720% again.
                knife.Value = 2.2f;
                slice.Value = 7.2f;
                ShivTokens.Init();
            }
        }

        [Fact]
        public void Job03_SettingsAreWrittenToTheConfigFileAndAnEditedValueIsUsedOnTheNextStart()
        {
            string dir = NewDir();
            // The script presses Alpha1 and then F, and prints a status line after each one.
            const string script = "wait 1\nkey Alpha1 down\nwait 0.1\nkey Alpha1 up\nstatus\nkey F down\nwait 0.1\nkey F up\nstatus\n";
            // Collects the secondary stock from each status line, out of a maximum of 2.
            static string[] Stocks(string output) => Regex.Matches(output, @"Secondary: stock (\d)/2").Select(m => m.Groups[1].Value).ToArray();

            // On a first start, Alpha1 throws (2 → 1) and F does nothing, so both status lines
            // show 1.
            Assert.Equal(new[] { "1", "1" }, Stocks(Host.RunExample(script, "--config", dir)));
            string cfg = ExampleCfg(dir);
            // The first start wrote all eight sections with their defaults.
            foreach (string section in new[] { "Balance", "Debug", "HUD", "Key Map", "Movement", "Skins", "Visuals", "World" })
                Assert.Contains("[Shiv " + section + "]", cfg);
            Assert.Contains("Serrated Knives damage = 2.2", cfg);
            Assert.Contains("Ability 1 Serrated Knives = Alpha1", cfg);

            // The key map entry is edited directly in the file before the second start.
            File.WriteAllText(Path.Combine(dir, "com.shiv.character.cfg"), cfg.Replace("Ability 1 Serrated Knives = Alpha1", "Ability 1 Serrated Knives = F"));
            // Next start: key 1 no longer throws, F does.
            Assert.Equal(new[] { "2", "1" }, Stocks(Host.RunExample(script, "--config", dir)));
            // The file still holds the edited value after the second start, so it was not reset.
            Assert.Contains("Ability 1 Serrated Knives = F", ExampleCfg(dir));
        }

        [Fact]
        public void Job04_RiskOfOptionsGetsDescriptionFourSlidersAndFiveCheckboxesBoundToEntries_NothingWithoutIt()
        {
            Host.Boot();
            // The stub registry is keyed by the plug-in's GUID.
            StubModSettings mod = ModSettingsManager.StubMods["com.shiv.character"];
            Assert.Contains("Shiv", mod.description);
            var sliders = mod.options.OfType<StepSliderOption>().ToList();
            var boxes = mod.options.OfType<CheckBoxOption>().ToList();
            Assert.Equal(4, sliders.Count);
            Assert.Equal(5, boxes.Count);
            // Every option is backed by an entry of the plug-in's own config file.
            Assert.All(mod.options, o => Assert.Same(Cfg, o.Entry.ConfigFile));
            Assert.Same(BustedFlushAltFire.selfKnockback, sliders[0].Entry);
            Assert.Contains(boxes, b => b.Entry == ShivKillingBlowAim.aimPreview);
            try
            {
                // Setting values through the options must write through to the config entries.
                sliders[0].Value = 0.5f;
                boxes[0].Value = !(bool)boxes[0].Value;
                Assert.Equal(0.5f, BustedFlushAltFire.selfKnockback.Value);
                Assert.NotEqual(boxes[0].configEntry.DefaultValue, boxes[0].configEntry.Value);
            }
            finally
            {
                // Entries are reset through BoxedValue and DefaultValue, so the reset works
                // whatever the entry's type.
                sliders[0].Entry.BoxedValue = sliders[0].Entry.DefaultValue;
                boxes[0].Entry.BoxedValue = boxes[0].Entry.DefaultValue;
            }

            // Without the library: the run starts, no option is added and nothing fails (debug lines on to see it).
            string dir = NewDir();
            // Turning debug logs on means an attempt to add options would have printed "[Shiv
            // Options]" lines.
            File.WriteAllText(Path.Combine(dir, "com.shiv.character.cfg"), "[Shiv Debug]\nDebug logs = true\n");
            string output = Host.RunExample("wait 0.1\n", "--no-riskofoptions", "--config", dir);
            Assert.Contains("run started", output);
            // This line shows that debug logging was active, so the missing Options line means
            // something.
            Assert.Contains("[Shiv Rage Sfx] Registered", output);
            Assert.DoesNotContain("[Shiv Options]", output);
            Assert.DoesNotContain("Error", output);
        }

        [Fact]
        public void Job25_BossKillsAreLedgeredPerPlayerAndTeamSentToClientsAndAStreakFromThreeSpeaks()
        {
            CharacterBody shiv = Host.NewRun();
            CharacterMaster master = shiv.master;
            // Event ids of every streak voice line, taken from their manifest.
            var streakLines = SoundModules().Where(p => p.Value == "ShivStreakVoice").Select(p => p.Key).ToHashSet();
            var spokeAt = new List<int>();
            for (int kill = 1; kill <= 8; kill++)
            {
                // Each boss spawns 8 m ahead and is killed by one 1e6 hit credited to Shiv.
                CharacterBody boss = Host.Monster(shiv.footPosition + new Vector3(0f, 0f, 8f), boss: true);
                // Records are cleared per kill, so any voice line or message found belongs to this
                // kill.
                AkSoundEngine.StubPosted.Clear();
                NetworkingAPI.StubSent.Clear();
                boss.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = shiv.gameObject, position = boss.corePosition });
                // Four seconds give time for the state message to be sent and for any streak line
                // to play.
                Host.Step(4f);
                Assert.Contains(NetworkingAPI.StubSent, m => m.type.Name == "BossKillStateMessage" && m.delivered);
                // The checks expect kills, streak and team total to start from zero in a new run
                // and to rise by one each kill.
                Assert.Equal(kill, ShivBossKillTracker.Kills(master));
                Assert.Equal(kill, ShivBossKillTracker.Streak(master));
                Assert.Equal(kill, ShivBossKillTracker.TeamTotal);
                if (AkSoundEngine.StubPosted.Any(p => streakLines.Contains(p.eventId))) spokeAt.Add(kill);
            }
            Assert.NotEmpty(spokeAt);
            Assert.True(spokeAt.Min() >= 3, "a streak line before the third boss kill");

            // A boss nobody killed counts for the team only.
            CharacterBody other = Host.Monster(shiv.footPosition + new Vector3(0f, 0f, 8f), boss: true);
            // No attacker is set, so the team total becomes 9 while Shiv's own count stays 8.
            other.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, position = other.corePosition });
            Assert.Equal(9, ShivBossKillTracker.TeamTotal);
            Assert.Equal(8, ShivBossKillTracker.Kills(master));
        }

        // Plays every skill once (Slice and Dice at full Rage, Killing Blow as an execute and its recast as a
        // miss), a reload, a deep hit and the lobby. Returns the effects spawned and the objects made.
        static HashSet<string> PlayEverySkill()
        {
            CharacterBody shiv = Host.NewRun();
            // A fixed seed makes anything drawn from UnityEngine.Random come out the same way on
            // every call of this helper.
            UnityEngine.Random.InitState(5);
            // Cleared once only, so Run's union of root names spans the whole session.
            StubEngine.CreatedRoots.Clear();
            var made = new HashSet<string>();
            void Run(float seconds)
            {
                // Steps one frame at a time until the wanted simulated time has passed, collecting
                // the names of the roots created so far.
                for (float end = Time.time + seconds; Time.time < end;)
                {
                    StubEngine.Step();
                    made.UnionWith(StubEngine.CreatedRoots.Select(g => g.name));
                }
            }
            void Press(KeyCode key, float hold, float after)
            {
                Input.StubSetKey(key, true);
                Run(hold);
                Input.StubSetKey(key, false);
                Run(after);
            }
            // Puts a monster straight ahead at the given fraction of full health and aims at its
            // core.
            CharacterBody Target(float ahead, float healthFraction = 1f)
            {
                Vector3 at = shiv.footPosition + new Vector3(0f, 0f, ahead);
                CharacterBody monster = Host.Monster(at);
                monster.healthComponent.health = monster.healthComponent.fullHealth * healthFraction;
                Host.AimAt(monster.corePosition);
                return monster;
            }

            Target(2.5f);
            Press(KeyCode.Mouse0, 0.05f, 0.4f);
            Press(KeyCode.Q, 0.05f, 0.8f);
            Target(6f);
            Press(KeyCode.Alpha1, 0.05f, 0.8f);
            shiv.GetComponent<ShivRageController>().FillRage();
            Target(5f, 6f);   // sturdy enough to meet the full-Rage echo
            Press(KeyCode.Alpha2, 0.1f, 1.5f);
            Press(KeyCode.Alpha3, 0.05f, 0.8f);
            // 10% health is inside the quarter-health execute band, so the first Killing Blow
            // press is an execute.
            Target(6f, 0.1f);
            Run(0.3f);
            Press(KeyCode.Alpha4, 0.3f, 1.5f);
            // Aiming at open space 30 m ahead makes the recast miss.
            Host.AimAt(shiv.corePosition + new Vector3(0f, 0f, 30f));
            Press(KeyCode.Alpha4, 0.3f, 1.5f);
            Press(KeyCode.R, 0.05f, 3.5f);
            // At the quarter share, 90% splits into 67.5% now (health 32.5%) and 22.5% drained
            // over six seconds.
            shiv.healthComponent.TakeDamage(new DamageInfo { damage = shiv.healthComponent.fullHealth * 0.9f, position = shiv.corePosition });
            Run(4f);   // the deferred part drains health below 30%
            StubGame.Lobby("DeadlockShivBody");
            Run(0.1f);
            // Effects spawned through EffectManager are added to the objects that were created
            // directly.
            made.UnionWith(EffectManager.StubSpawned.Select(e => e.name));
            return made;
        }

        [Fact]
        public void Job27_EveryBankIsRegisteredAndEachTriggerPostsItsModulesEvent()
        {
            Host.Boot();
            // Every embedded .bnk resource must be registered as a bank, one each.
            int banks = typeof(ShivPlugin).Assembly.GetManifestResourceNames().Count(n => n.EndsWith(".bnk"));
            Assert.Equal(banks, R2API.SoundAPI.SoundBanks.StubBanks.Count);

            PlayEverySkill();
            var modules = SoundModules();
            // Only events found in a manifest count, each turned into its module name.
            var heard = AkSoundEngine.StubPosted.Where(p => modules.ContainsKey(p.eventId)).Select(p => modules[p.eventId]).ToHashSet();
            foreach (string module in new[] { "ShivBustedFlushAudio", "ShivMeleeSfx", "ShivKnifeSfx", "ShivRageSfx", "ShivDashSfx",
                         "ShivBloodlettingAudio", "ShivKillingBlowHeartbeat", "ShivKillingBlowSfx", "ShivReloadSfx", "ShivLowHealthSfx", "ShivSelectVoice" })
                Assert.Contains(module, heard);
            // Voice lines may not play on every trigger, so any one of the three voice modules is
            // enough.
            Assert.True(heard.Overlaps(new[] { "ShivKnifeVoice", "ShivDashVoice", "ShivKillingBlowVoice" }), "no voice line: " + string.Join(", ", heard));
        }

        [Fact]
        public void Job28_EachSkillSpawnsItsEffects()
        {
            HashSet<string> made = PlayEverySkill();
            foreach (string effect in new[]
                     {
                         "ShivGunTracer", "ShivGunImpact", "Shiv Melee Fx LightImpact", "Shiv Knife Fx Impact", "Shiv Full Rage Fx",
                         "ShivSliceAndDiceDashGame1(Clone)", "ShivSliceAndDiceContactGame1", "Shiv Slice and Dice Trail Ghosts", "ShivSliceAndDiceEchoContactGame1",
                         "ShivBloodlettingCastGame1", "ShivBloodlettingPurgeGame2",
                         "ShivKillingBlowCastGame1", "ShivKillingBlowTrail(Clone)", "ShivKillingBlowImpactGame1", "ShivKillingBlowSwingGame1", "Shiv Killing Blow miss",
                     })
                Assert.Contains(effect, made);

            // The Slice and Dice slash fades along its path: half way along it still shows.
            ShivSliceAndDiceAssets.SpawnContact(null, new Vector3(0f, 0f, 100f), Vector3.forward, false);
            Host.Step(0.1f);
            var slash = Host.Live<ShivSliceAndDiceContactRuntime>().Single(c => c.transform.position.z > 90f);
            // Vertex 10 lies part way along the slash's path, and its alpha must still be above
            // 0.1.
            Assert.True(slash.slashMain.GetComponent<MeshFilter>().sharedMesh.colors[10].a > 0.1f);

            // With no drag the Killing Blow swing rope still lays out a finite mesh.
            var swing = ShivKillingBlowSwingEffect.settings;
            float drag = swing.drag;
            swing.drag = 0f;
            var rope = new GameObject("rope").AddComponent<ShivKillingBlowSwingRope>();
            try
            {
                rope.Begin(null, swing, null, null);
                rope.Sample(0.2f);
                Vector3[] vertices = rope.GetComponentInChildren<MeshFilter>().sharedMesh.vertices;
                Assert.NotEmpty(vertices);
                // A NaN would show that the zero drag broke the rope's layout.
                Assert.All(vertices, v => Assert.False(float.IsNaN(v.x)));
            }
            finally { swing.drag = drag; Object.Destroy(rope.gameObject); }
        }

        [Fact]
        public void Job30_DefaultAndGildedRageSkins_GildedPartsAndClothWhenChosen()
        {
            Host.Boot();
            // Looks the part up by name among inactive children too; Single throws unless exactly
            // one matches.
            static Transform Part(Transform model, string name) => model.GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

            Host.NewRun();
            Transform model = Host.Shiv.modelLocator.modelTransform;
            var skins = model.GetComponent<ModelSkinController>();
            Assert.Equal(2, skins.skins.Length);
            Assert.Equal("SHIV_SHIV_MASTERY_SKIN_NAME", skins.skins[1].nameToken);
            Assert.Same(UnlockableCatalog.GetUnlockableDef("SHIV_SHIV_masteryUnlockable"), skins.skins[1].unlockableDef);
            // With the default skin, the base body is active and the gilded parts are inactive.
            Assert.True(Part(model, "models\\heroes_staging\\shiv\\shiv.vmdl_c.body").gameObject.activeInHierarchy);
            Assert.False(Part(model, "Gilded Rage body").gameObject.activeInHierarchy);

            // The last argument picks skin index 1, the Gilded Rage mastery skin.
            StubGame.StartRun("DeadlockShivBody", DifficultyIndex.Rainstorm, 1);
            Host.Step(0.7f);
            model = Host.Shiv.modelLocator.modelTransform;
            Assert.Equal(1, model.GetComponent<ModelSkinController>().currentSkinIndex);
            Assert.False(Part(model, "models\\heroes_staging\\shiv\\shiv.vmdl_c.body").gameObject.activeInHierarchy);
            foreach (string part in new[] { "Gilded Rage body", "Gilded Rage relic", "Gilded Rage Cloth" })
                Assert.True(Part(model, part).gameObject.activeInHierarchy, part);
            Transform relic = Part(model, "relic_1");
            Vector3 before = relic.localPosition;
            // A dash moves the relic by more than 2 cm from where it rested.
            Host.Press(KeyCode.LeftShift);
            Host.Step(0.1f);
            Assert.True((relic.localPosition - before).magnitude > 0.02f, "the relic did not swing on a dash");
        }

        [Fact]
        public void Job31_MasteryIsGrantedForAWonMonsoonRunAsShivOnly()
        {
            Host.NewRun();   // the local user and profile exist from the first run on
            const string id = Survivors.Shiv.Achievements.ShivMasteryAchievement.identifier;
            const string unlockable = Survivors.Shiv.Achievements.ShivMasteryAchievement.unlockableIdentifier;
            UserProfile profile = StubGame.localUser.userProfile;
            // Removes any earlier grant so that only this test's runs can award it.
            profile.achievementsList.Remove(id);
            profile.unlocks.Remove(unlockable);
            StubGame.grantedAchievements.Remove(id);

            // A Monsoon loss, a Rainstorm win and a Monsoon win as Commando must each leave the
            // achievement ungranted.
            Host.NewRun(DifficultyIndex.Monsoon);
            StubGame.EndRun(false);
            Host.NewRun(DifficultyIndex.Rainstorm);
            StubGame.EndRun(true);
            StubGame.StartRun("CommandoBody", DifficultyIndex.Monsoon);
            Host.Step(0.2f);
            StubGame.EndRun(true);
            Assert.DoesNotContain(id, StubGame.grantedAchievements);
            Assert.False(profile.HasUnlockable(unlockable));

            // Only a won Monsoon run as Shiv grants both the achievement and the unlockable.
            Host.NewRun(DifficultyIndex.Monsoon);
            StubGame.EndRun(true);
            Assert.Contains(id, StubGame.grantedAchievements);
            Assert.True(profile.HasUnlockable(unlockable));
        }

        [Fact]
        public void Job33_HiddenKingIsPlacedInTheSkyPerItsSettings()
        {
            Host.Boot();
            var distance = Cfg.Bind("Shiv World", "Hidden King distance", 0f, "");
            var size = Cfg.Bind("Shiv World", "Hidden King size", 0f, "");
            // Held as ConfigEntryBase, so it is set and reset through BoxedValue.
            ConfigEntryBase mode = Cfg.Bind("Shiv World", "Hidden King in the sky", ShivHiddenKing.Mode.ShivRuns, "");
            var seen = new HashSet<ShivHiddenKing>();
            // seen holds kings already counted, so each call returns only the new one;
            // SingleOrDefault gives null when there is none and throws if more than one is new.
            ShivHiddenKing NewKing()
            {
                Host.NewRun();
                Host.Step(0.1f);
                var added = Host.Live<ShivHiddenKing>().Where(seen.Add).ToList();
                return added.SingleOrDefault();
            }
            void Check(ShivHiddenKing king, float metres, float degrees)
            {
                Vector3 camera = StubGame.localUser.cameraRigController.sceneCam.transform.position;
                Vector3 flat = king.transform.position - camera;
                flat.y = 0f;
                // The distance is measured flat, with height ignored.
                Assert.Equal(metres, flat.magnitude, 1);
                // 120 degrees round from the teleporter's direction (the teleporter is straight ahead).
                Vector3 expected = Quaternion.AngleAxis(120f, Vector3.up) * Vector3.forward;
                Assert.True(Vector3.Angle(flat, expected) < 1f);
                float modelHeight = king.GetComponent<MeshFilter>().sharedMesh.bounds.size.y;
                // The height that fills the angle at that distance: 450 m and 30° give 2 × 450 ×
                // tan 15° ≈ 241 m, then divided by the mesh height to get the scale.
                float height = 2f * metres * Mathf.Tan(degrees * 0.5f * Mathf.Deg2Rad);
                Assert.Equal(height / modelHeight, king.transform.localScale.y, 1);
            }
            try
            {
                // Kings already live before the test are excluded from NewKing.
                seen.UnionWith(Host.Live<ShivHiddenKing>());
                Check(NewKing(), 450f, 30f);
                distance.Value = 200f;
                size.Value = 10f;
                Check(NewKing(), 200f, 10f);
                mode.BoxedValue = ShivHiddenKing.Mode.Off;
                // With the mode Off, a new run adds no king.
                Assert.Null(NewKing());
            }
            finally
            {
                // Puts back the defaults that the first Check relied on.
                distance.Value = 450f;
                size.Value = 30f;
                mode.BoxedValue = mode.DefaultValue;
            }
        }

        // Runs something as a pure client (the host's server side off).
        static void AsClient(Action action)
        {
            // Restores the server flag in finally, even when the action throws.
            NetworkServer.active = false;
            try { action(); }
            finally { NetworkServer.active = true; }
        }

        // The receiving side of a recorded message: a fresh instance read from its bytes, on a server or a pure client.
        static void Receive(StubSentMessage sent, bool asServer)
        {
            // Passing true allows a non-public constructor; the message is rebuilt only from the
            // recorded bytes.
            var message = (INetMessage)Activator.CreateInstance(sent.type, true);
            message.Deserialize(new NetworkReader(sent.bytes));
            if (asServer) message.OnReceived();
            else AsClient(message.OnReceived);
        }

        /// <summary>
        /// The most recent message of that type; throws if none was sent.
        /// </summary>
        static StubSentMessage Last(string type) => NetworkingAPI.StubSent.Last(m => m.type.Name == type);

        [Fact]
        public void Job34_EachSendersMessageRoundTripsAndActsOnReceipt()
        {
            CharacterBody shiv = Host.NewRun();
            CharacterBody monster = Host.Monster(shiv.footPosition + new Vector3(0f, 0f, 4f));
            HealthComponent health = monster.healthComponent;

            // Killing Blow hit: a client asks, the server applies.
            AsClient(() => ShivNetwork.SendKillingBlowHit(shiv, monster.mainHurtBox, false, 20f, false, monster.corePosition, Vector3.zero));
            // Sent from a client, the message is not delivered locally; the damage lands only when
            // the server receives it.
            Assert.False(Last("KillingBlowHitMessage").delivered);
            float was = health.health;
            Receive(Last("KillingBlowHitMessage"), asServer: true);
            Assert.Equal(was - 20f, health.health, 1);

            // Knife hit: a client reports, the server (the host) applies it.
            was = health.health;
            // Sent from the server side, the message is delivered at once, and its 10 damage
            // applies.
            ShivNetwork.SendKnifeHit(shiv.gameObject, 77, monster.mainHurtBox, true, monster.corePosition, Vector3.back, Vector3.forward, 10f, false);
            Assert.True(Last("KnifeHitMessage").delivered);
            Assert.Equal(was - 10f, health.health, 1);

            // Killing Blow slash: the server plays the slash sound.
            AkSoundEngine.StubPosted.Clear();
            ShivNetwork.SendKillingBlowSlash(shiv, false);
            Assert.True(Last("KillingBlowSlashMessage").delivered);
            var slashSounds = SoundModules().Where(p => p.Value == "ShivKillingBlowSfx").Select(p => p.Key).ToHashSet();
            Assert.Contains(AkSoundEngine.StubPosted, p => slashSounds.Contains(p.eventId));

            // Killing Blow recast: sent to the clients (the server sends it for a Shiv a client owns), whose owner opens its recast window.
            var recast = (INetMessage)Activator.CreateInstance(typeof(ShivNetwork).GetNestedType("KillingBlowRecastMessage", System.Reflection.BindingFlags.NonPublic), shiv.netId);
            recast.Send(NetworkDestination.Clients);
            Receive(Last("KillingBlowRecastMessage"), asServer: false);
            Assert.True(shiv.GetComponent<ShivKillingBlowRecastController>().RecastActive);

            // Boss kill state: clients take the ledger.
            ShivNetwork.SendBossKillState(5, new[] { shiv.master.netId.Value }, new[] { 4 }, new[] { 2 }, 0);
            Assert.True(Last("BossKillStateMessage").delivered);
            Assert.Equal(5, ShivBossKillTracker.TeamTotal);
            Assert.Equal(4, ShivBossKillTracker.Kills(shiv.master));

            // Knife impact, melee impact, movement and global sound: shown on a pure client.
            StubEngine.CreatedRoots.Clear();
            ShivNetwork.BroadcastKnifeImpact(monster.corePosition, Vector3.back, Vector3.forward, monster.mainHurtBox, true, true, null);
            Receive(Last("KnifeImpactMessage"), asServer: false);
            ShivNetwork.SendMeleeImpact(shiv, true, new[] { monster.corePosition });
            Receive(Last("MeleeImpactMessage"), asServer: false);
            // One step lets the received impacts create their effect roots.
            StubEngine.Step();
            var made = StubEngine.CreatedRoots.Select(g => g.name).ToList();
            Assert.Contains("Shiv Knife Fx Impact", made);
            Assert.Contains("Shiv Melee Fx HeavyImpact", made);

            var movement = shiv.GetComponent<ShivDeadlockMovement>();
            ShivNetwork.SendMovementAnimation(shiv, new ShivDeadlockMovement.AnimationSnapshot { flags = 8 });   // crouching
            Receive(Last("MovementAnimationMessage"), asServer: false);
            // The crouch flag is read while acting as a pure client, where the snapshot applies.
            AsClient(() => Assert.True(movement.Crouching));

            AkSoundEngine.StubPosted.Clear();
            ShivGlobalSound.PlayServer(1234u);
            // The server posts the sound locally once.
            Assert.Single(AkSoundEngine.StubPosted, p => p.eventId == 1234u);
            Receive(Last("GlobalSoundMessage"), asServer: false);
            // A client's receipt posts it once more, which makes two posts.
            Assert.Equal(2, AkSoundEngine.StubPosted.Count(p => p.eventId == 1234u));
        }

        [Fact]
        public void Job35_LobbyDisplayPlaysOneSelectLineOnEnableNeverTheSameTwiceInARow()
        {
            Host.NewRun();
            var lines = SoundModules().Where(p => p.Value == "ShivSelectVoice").Select(p => p.Key).ToHashSet();
            // Starts at 0, so the first line spoken always differs from last.
            uint last = 0;
            for (int i = 0; i < 30; i++)
            {
                AkSoundEngine.StubPosted.Clear();
                // Every third pass reuses the current display and toggles it, which enables it
                // again; the other passes open a new lobby display.
                GameObject display = i % 3 == 2 ? StubGame.World.lobbyDisplay : StubGame.Lobby("DeadlockShivBody");
                if (i % 3 == 2) { display.SetActive(false); display.SetActive(true); }
                Host.Step(0.05f);
                var spoken = AkSoundEngine.StubPosted.Where(p => lines.Contains(p.eventId)).ToList();
                Assert.Single(spoken);
                Assert.Same(display, spoken[0].gameObject);
                // The same line never plays twice in a row across all 30 enables.
                Assert.NotEqual(last, spoken[0].eventId);
                last = spoken[0].eventId;
            }
        }

        [Fact]
        public void Job37_DebugAndPerformanceLinesAppearOnlyWhenOn()
        {
            string dir = NewDir();
            const string script = "wait 1\nspawn LemurianBody 0 0 6\naim 0 1 6\nkey Alpha2 down\nwait 0.1\nkey Alpha2 up\nwait 6\n";
            // The first start writes the defaults, with both log settings off.
            string off = Host.RunExample(script, "--config", dir);
            Assert.Contains("Debug logs = false", ExampleCfg(dir));
            // Turns both settings on in the file, so the second start uses the same script with
            // logging on.
            File.WriteAllText(Path.Combine(dir, "com.shiv.character.cfg"),
                ExampleCfg(dir).Replace("Debug logs = false", "Debug logs = true").Replace("Performance log = false", "Performance log = true"));
            string on = Host.RunExample(script, "--config", dir);
            // Each line must show only in the run with logging on.
            foreach (string line in new[] { "[Shiv Rage Sfx] Registered", "[Shiv Dash Sfx] Dispatched", "[Shiv Perf] Slice and Dice (1 cast(s))" })
            {
                Assert.Contains(line, on);
                Assert.DoesNotContain(line, off);
            }
        }
    }
}
