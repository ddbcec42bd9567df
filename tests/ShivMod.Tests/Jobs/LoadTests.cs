/*
 * Boots the plugin once and checks through the game's own catalogs that Shiv's content is
 * registered and linked together: the body prefab, its AI master, its survivor and display, seven
 * skill slots, at least eleven entity states from the mod's namespaces, the Rage sync buff, a
 * network sound, the content pack's effects and the mastery unlockable.
 */
using System.Linq;
using RoR2;
using RoR2.Skills;
using Xunit;

namespace ShivMod.Tests.Jobs
{
    public class LoadTests
    {
        [Fact]
        public void Job01_PluginRegistersBodyMasterSurvivorSkillsStatesBuffsEffectsSoundsAndMastery()
        {
            Host.Boot();
            var body = BodyCatalog.FindBodyPrefab("DeadlockShivBody");
            Assert.NotNull(body);
            Assert.Equal("DeadlockShivMonsterMaster", MasterCatalog.FindAiMasterForBody(BodyCatalog.FindBodyIndex(body)).name);
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.Single(s => s.bodyPrefab == body);
            Assert.Equal("ShivDisplay", survivor.displayPrefab.name);
            Assert.Equal(7, body.GetComponents<GenericSkill>().Length);
            Assert.True(EntityStateCatalog.stateTypes.Count(t => t.Namespace.StartsWith("ShivMod")) >= 11);
            Assert.Contains(BuffCatalog.buffDefs, b => b.name == "ShivRageSync");
            Assert.NotEqual(RoR2.Audio.NetworkSoundEventIndex.Invalid, RoR2.Audio.NetworkSoundEventCatalog.FindNetworkSoundEventIndex("Play_Shiv_Rage_Full_Start"));
            var pack = RoR2.ContentManagement.ContentManager.allLoadedContentPacks.Find(p => p.identifier == ShivPlugin.MODUID);
            // An effect counts only if the catalog maps its index back to the same definition, so
            // it must be indexed and not just listed in the pack.
            Assert.Contains(pack.effectDefs, e => EffectCatalog.GetEffectDef(e.index) == e && e.prefab.name.StartsWith("Shiv"));
            Assert.NotNull(UnlockableCatalog.GetUnlockableDef("SHIV_SHIV_masteryUnlockable"));
        }
    }
}
