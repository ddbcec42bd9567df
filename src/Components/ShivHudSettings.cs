/*
 * Holds one on/off setting that picks the custom HUD layout or the game's original HUD; Init binds
 * it once, and UseDeadlockHud reads true until Init has run.
 */
using ShivMod.Modules.Config;

namespace ShivMod.Survivors.Shiv.Components
{
public static class ShivHudSettings
{
	private static BepInEx.Configuration.ConfigEntry<bool> useDeadlockHud;

	public static bool UseDeadlockHud => useDeadlockHud == null || useDeadlockHud.Value;

	public static void Init()
	{
		if (useDeadlockHud != null) return;

		useDeadlockHud = MyConfig.Bind(
			"Shiv HUD", "Use Deadlock HUD", true,
			"On: Deadlock ability row, health bar and top bar. Off: RoR2's original HUD (Rage shown on RoR2's health bar). Stamina arcs show in both. Applies the next time Shiv spawns (next stage or respawn).");
	}
}
}
