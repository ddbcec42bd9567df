// Stand-in for the helper library ExtraSkillSlots (its plug-in and skill activation): plain replacement so ShivMod runs here.
using BepInEx;
using RoR2;
using UnityEngine;

namespace ExtraSkillSlots
{
    [BepInPlugin("com.KingEnderBrine.ExtraSkillSlots", "Extra Skill Slots", "1.6.2")]
    public partial class ExtraSkillSlotsPlugin : BaseUnityPlugin
    {
        // The extra skills fire where the stock ones do: after the main state's PerformInputs, on the
        // body's authority, with the stock rule (button down; a must-press skill only on a fresh press).
        void Awake() { On.EntityStates.GenericCharacterMain.PerformInputs += PerformInputs; }

        static void PerformInputs(On.EntityStates.GenericCharacterMain.orig_PerformInputs orig, EntityStates.GenericCharacterMain self)
        {
            orig(self);
            if (!self.isAuthority || self.outer == null) return;
            var locator = self.outer.GetComponent<ExtraSkillLocator>();
            var inputs = self.outer.GetComponent<ExtraInputBankTest>();
            if (locator == null || inputs == null) return;
            HandleSkill(locator.extraFirst, ref inputs.extraSkill1);
            HandleSkill(locator.extraSecond, ref inputs.extraSkill2);
            HandleSkill(locator.extraThird, ref inputs.extraSkill3);
            HandleSkill(locator.extraFourth, ref inputs.extraSkill4);
        }

        static void HandleSkill(GenericSkill skill, ref InputBankTest.ButtonState button)
        {
            if (!button.down || skill == null) return;
            if (skill.mustKeyPress && button.hasPressBeenClaimed) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }
}
