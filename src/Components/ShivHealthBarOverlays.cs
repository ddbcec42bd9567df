using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.UI;
using UnityEngine;
using System;
using System.Reflection;

namespace ShivMod.Survivors.Shiv.Components {
    internal static class ShivHealthBarOverlays {
        private static Hook sourceHook;

        internal static void Init() {
            // Init can be called more than once; the hook is only installed the first time.
            if (sourceHook != null) return;
            var setter = typeof(HealthBar).GetProperty("source").GetSetMethod();
            // The setter of the HealthBar source property is detoured, so every health bar, and
            // not only this mod's, goes through SetSource.
            sourceHook = new Hook(setter, typeof(ShivHealthBarOverlays).GetMethod(nameof(SetSource), BindingFlags.NonPublic | BindingFlags.Static));
        }

        // Enables the Shiv overlays on a health bar whose source is a Shiv body and
        // disables them otherwise, once the new source is assigned.
        private static void SetSource(Action<HealthBar, HealthComponent> orig, HealthBar self, HealthComponent value) {
            // The old source has to be read before orig assigns the new one.
            var changing = self.source != value;
            orig(self, value);
            // Touch nothing when the source is unchanged.
            if (!changing) return;
            Toggle<ShivBloodlettingHealthBarOverlay>(self, value != null && value.GetComponent<ShivBloodlettingController>() != null);
            Toggle<ShivRageHealthBarOverlay>(self, value != null && value.GetComponent<ShivRageController>() != null);
        }

        private static void Toggle<T>(HealthBar bar, bool shiv) where T : MonoBehaviour {
            var overlay = bar.GetComponent<T>();
            if (shiv && overlay == null) overlay = bar.gameObject.AddComponent<T>();
            // Components that already exist are kept when the source is not a Shiv body and are
            // only disabled, so switching back just enables them again.
            if (overlay != null) overlay.enabled = shiv;
        }
    }
}
