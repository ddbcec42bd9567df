/*
 * Adds this mod's balance and HUD settings to the Risk Of Options menu, but only when that plugin
 * is loaded. Init checks the loaded plugin list and then calls AddOptions, which sets up each
 * config group before wrapping its entries in sliders and checkboxes. Any exception thrown during
 * setup is logged and does not reach the caller.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.SkillStates;
using ShivMod.Survivors.Shiv.TopBar;
using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
	public static class ShivInGameOptions
	{
		public const string riskOfOptionsGuid = "com.rune580.riskofoptions";

		public static void Init()
		{
			// When Risk Of Options is not loaded, AddOptions is never called, so its types are not
			// needed.
			if (!Chainloader.PluginInfos.ContainsKey(riskOfOptionsGuid))
				return;
			try
			{
				AddOptions();
			}
			catch (Exception exception)
			{
				Debug.LogError("[Shiv Options] Risk Of Options setup failed: " + exception);
			}
		}

		/// <summary>
		/// NoInlining keeps the Risk Of Options references inside this method, so they are resolved
		/// only when it runs after the presence check and not when Init is compiled.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void AddOptions()
		{
			string guid = ShivPlugin.MODUID;
			string name = ShivPlugin.MODNAME;
			ModSettingsManager.SetModDescription("Shiv (Deadlock port): balance and HUD options.", guid, name);

			// Each InitConfig call comes before the AddOption calls that read that class's config
			// fields.
			BustedFlushAltFire.InitConfig();
			// The self-knockback multiplier ranges from 0 to 2 in steps of 0.05 and is shown with
			// two decimals, for example "1.25x".
			ModSettingsManager.AddOption(new StepSliderOption(BustedFlushAltFire.selfKnockback, new StepSliderConfig
			{
				min = 0f,
				max = 2f,
				increment = 0.05f,
				FormatString = "{0:0.00}x"
			}), guid, name);

			ShivMeleeTimeline.InitConfig();
			ModSettingsManager.AddOption(new StepSliderOption(ShivMeleeTimeline.lightDamage, new StepSliderConfig
			{
				min = 0.5f,
				max = 10f,
				increment = 0.25f,
				FormatString = "{0:0.00}x"
			}), guid, name);
			// The heavy damage slider uses coarser 0.5 steps, so it is shown with one decimal, for
			// example "7.5x".
			ModSettingsManager.AddOption(new StepSliderOption(ShivMeleeTimeline.heavyDamage, new StepSliderConfig
			{
				min = 1f,
				max = 20f,
				increment = 0.5f,
				FormatString = "{0:0.0}x"
			}), guid, name);
			ModSettingsManager.AddOption(new StepSliderOption(ShivMeleeTimeline.lungeScale, new StepSliderConfig
			{
				min = 0f,
				max = 3f,
				increment = 0.05f,
				FormatString = "{0:0.00}x"
			}), guid, name);
			ModSettingsManager.AddOption(new CheckBoxOption(ShivMeleeTimeline.aimAssist), guid, name);
			ModSettingsManager.AddOption(new CheckBoxOption(ShivMeleeTimeline.upperBody), guid, name);

			ShivMeleeFx.InitConfig();
			ModSettingsManager.AddOption(new CheckBoxOption(ShivMeleeFx.enabledConfig), guid, name);

			// The aim preview entry is not initialised here, so it is added only when it has
			// already been created elsewhere.
			if (ShivKillingBlowAim.aimPreview != null)
				ModSettingsManager.AddOption(new CheckBoxOption(ShivKillingBlowAim.aimPreview), guid, name);
			// BindItemConfig returns the entry that the checkbox wraps.
			ModSettingsManager.AddOption(new CheckBoxOption(ShivTopBarHud.BindItemConfig()), guid, name);

			ShivDebug.Log("[Shiv Options] Added to Risk Of Options.");
		}
	}
}
