/*
 * Registers each of Shiv's skill state types through Content.AddEntityState: the main skills, the
 * extra skills and the melee family.
 */
using R2API;
using RoR2;
using ShivMod.Modules;
using ShivMod.Survivors.Shiv.Components;
using ShivMod.Survivors.Shiv.SkillStates;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivStates
    {
        public static void Init()
        {
            Content.AddEntityState(typeof(BustedFlush));
            Content.AddEntityState(typeof(SerratedKnives));
            Content.AddEntityState(typeof(BustedFlushAltFire));
            Content.AddEntityState(typeof(SliceAndDice));
            Content.AddEntityState(typeof(KillingBlow));
            Content.AddEntityState(typeof(Bloodletting));
            // Shiv melee skill family: Light (tap) / Charge (hold) / Heavy (release)
            Content.AddEntityState(typeof(ShivMeleeEntry));
            Content.AddEntityState(typeof(ShivMeleeLight));
            Content.AddEntityState(typeof(ShivMeleeHeavyCharge));
            Content.AddEntityState(typeof(ShivMeleeHeavy));
            // The reload state is registered here as well; the Busted Flush description tells
            // players it reloads on R.
            Content.AddEntityState(typeof(ShivReload));
        }
    }
}
