/*
 * Registers Shiv's display strings with Language.Add, keyed under ShivSurvivor.SHIV_PREFIX: name,
 * description, lore, outros, skin, achievement, and each skill's name and description. Most of the
 * numbers are literals, so they have to be kept in step with the skill code by hand. The Serrated
 * Knives and Slice and Dice figures are read from ShivSkillScaling, and that read binds those
 * config entries.
 */
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivTokens
    {
        public static void Init()
        {
            AddShivTokens();
        }

        /// <summary>
        /// Each string is built once per call, so a config change made after this runs does not
        /// show until it runs again.
        /// </summary>
        public static void AddShivTokens()
        {
            string prefix = ShivSurvivor.SHIV_PREFIX;

            // Each pair of NewLines leaves a blank line between the bullet points, and the color
            // tag tints the text that follows it.
            string desc = "Shiv is an aggressive close-range fighter who combines gunfire, blades, and brutal mobility.<color=#CCD3E0>" + System.Environment.NewLine
                + System.Environment.NewLine + "< ! > Rage builds while Shiv deals damage and empowers him when full."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Busted Flush fires a close-range shotgun burst."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Serrated Knives inflict Bleed and store multiple charges."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Slice and Dice rapidly closes distance while damaging enemies."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Killing Blow executes enemies that are already at low health."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Busted Flush Alt Fire uses shotgun recoil for additional mobility."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Bloodletting defers part of incoming damage and can remove part of the damage still waiting to be taken."
                + System.Environment.NewLine + System.Environment.NewLine;

            string outro = "..and so he left, still searching for the next fight.";
            string outroFailure = "..and so he vanished, his rage finally silenced.";

            Language.Add(prefix + "NAME", "Shiv");
            Language.Add(prefix + "DESCRIPTION", desc);
            Language.Add(prefix + "SUBTITLE", "The Bloodthirsty");
            Language.Add(prefix + "LORE", "A violent drifter armed with a shotgun, serrated knives, and very little patience.");
            Language.Add(prefix + "OUTRO_FLAVOR", outro);
            Language.Add(prefix + "OUTRO_FAILURE", outroFailure);

            Language.Add(prefix + "MASTERY_SKIN_NAME", "Gilded Rage");

            // Achievement tokens come from Tokens helpers keyed on
            // ShivMasteryAchievement.identifier, the same key ShivUnlockables uses for the
            // unlockable's name token.
            Language.Add(Tokens.GetAchievementNameToken(Achievements.ShivMasteryAchievement.identifier), "Shiv: Mastery");
            Language.Add(Tokens.GetAchievementDescriptionToken(Achievements.ShivMasteryAchievement.identifier), "As Shiv, beat the game or obliterate on Monsoon.");

            Language.Add(prefix + "PASSIVE_NAME", "Rage");
            Language.Add(prefix + "PASSIVE_DESCRIPTION", "Dealing damage builds <style=cIsDamage>Rage</style>. " +
                "At full Rage, gain <style=cIsDamage>8% increased damage</style> and empower Shiv's abilities. " +
                "Rage begins decaying after <style=cIsUtility>12 seconds</style> without dealing damage.");

            Language.Add(prefix + "PRIMARY_BUSTED_FLUSH_NAME", "Busted Flush");
            // Placeholders are filled in order: 6 pellets, 55% damage, 10 shots, and a 2.8-second
            // reload.
            Language.Add(prefix + "PRIMARY_BUSTED_FLUSH_DESCRIPTION",
                string.Format("Fire a shotgun blast of <style=cIsDamage>{0} pellets</style> for <style=cIsDamage>{1}% damage</style> each. Holds <style=cIsUtility>{2} shots</style>; reloads in <style=cIsUtility>{3} seconds</style> when empty or on <style=cIsUtility>R</style>.",
                    6, 55f, 10, 2.8f));

            Language.Add(prefix + "SECONDARY_SERRATED_KNIVES_NAME", "Serrated Knives");
            // Shows the level-1 base only, hence the grows-with-level note. The 0.# format keeps
            // at most one decimal: the default 2.2 prints 220, and a configured 2.345 prints
            // 234.5.
            Language.Add(prefix + "SECONDARY_SERRATED_KNIVES_DESCRIPTION",
                string.Format("Throw a serrated knife for <style=cIsDamage>{0:0.#}% damage</style> ", 100f * ShivSkillScaling.KnifeBase)
                + "<style=cStack>(grows with level)</style> "
                + "that inflicts <style=cIsDamage>Bleed</style>. Stores <style=cIsUtility>2 charges</style>. " +
                "At full <style=cIsDamage>Rage</style>, the knife also deals <style=cIsDamage>3.5% of the target's current health</style> on impact.");

            Language.Add(prefix + "UTILITY_SLICE_AND_DICE_NAME", "Slice and Dice");
            // The default base of 7.2 prints 720%. The cooldown text states 0.5s per enemy hit,
            // capped at 2s.
            Language.Add(prefix + "UTILITY_SLICE_AND_DICE_DESCRIPTION",
                "Dash rapidly in the aimed direction, "
                + string.Format("<style=cIsDamage>slashing enemies</style> in your path for <style=cIsDamage>{0:0.#}% damage</style> ", 100f * ShivSkillScaling.SliceBase)
                + "<style=cStack>(grows with level)</style>. "
                + string.Format("Each enemy hit reduces the cooldown by <style=cIsUtility>{0}s</style> ", 0.5f)
                + string.Format("(up to <style=cIsUtility>{0}s</style>)"
                                                         , 2f)
                + ". At full <style=cIsDamage>Rage</style>, an echo retraces the dash path after a short delay and <style=cIsDamage>damages enemies again</style>.");

            Language.Add(prefix + "SPECIAL_KILLING_BLOW_NAME", "Killing Blow");
            // 10 × 100f renders as 1000%, and the execute threshold prints as 25%.
            Language.Add(prefix + "SPECIAL_KILLING_BLOW_DESCRIPTION",
                string.Format("Leap forward, dealing <style=cIsDamage>{0}% damage</style> to enemies in your path. ", 10 * 100f)
                + "<style=cIsDamage>Execute</style> enemies below "
                + string.Format("<style=cIsHealth>{0}% health</style>. ", 25f)
                + "A successful execute fills <style=cIsDamage>Rage</style>.");

            Language.Add(prefix + "EXTRA_BUSTED_FLUSH_ALT_NAME", "Busted Flush Alt Fire");
            Language.Add(prefix + "EXTRA_BUSTED_FLUSH_ALT_DESCRIPTION",
                string.Format("Fire Busted Flush and recoil backward based on your aim. Uses up to <style=cIsUtility>{0} shots</style> of the clip.", 4));

            Language.Add(prefix + "EXTRA_MELEE_NAME", "Melee");
            Language.Add(prefix + "EXTRA_MELEE_DESCRIPTION",
                "Tap to strike for <style=cIsDamage>300% damage</style>; taps chain with no cooldown. " +
                "Hold for a lunging heavy strike for <style=cIsDamage>700% damage</style> that knocks enemies up.");

            Language.Add(prefix + "EXTRA_BLOODLETTING_NAME", "Bloodletting");
            // The deferred damage is 25% normally and 40% at full Rage, and activating the skill
            // clears 30% of it.
            Language.Add(prefix + "EXTRA_BLOODLETTING_DESCRIPTION",
                "Passively defer <style=cIsUtility>25% of incoming damage</style> over <style=cIsUtility>6 seconds</style>. " +
                "Activate to clear <style=cIsHealing>30% of deferred damage</style>. At full <style=cIsDamage>Rage</style>, defer <style=cIsUtility>40% of incoming damage</style>.");
        }
    }
}
