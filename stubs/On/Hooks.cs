// Stand-in for the MonoMod On.* hook endpoints of the host game (On.RoR2, On.EntityStates): plain hook chains so ShivMod runs here.
using System;
using System.Collections.Generic;
using Vector3 = UnityEngine.Vector3;

namespace On
{
    // One hooked method: the subscribed hooks wrap the method's own body; the last subscribed runs first.
    public sealed partial class HookList<THook, TOrig> where THook : Delegate where TOrig : Delegate
    {
        readonly List<THook> hooks = new List<THook>();
        readonly Func<THook, TOrig, TOrig> wrap;
        public HookList(Func<THook, TOrig, TOrig> wrap) { this.wrap = wrap; }
        public void Add(THook h) { if (h != null) hooks.Add(h); }
        public void Remove(THook h) { hooks.Remove(h); }
        // The callable chain ending in body.
        public TOrig Chain(TOrig body)
        {
            TOrig o = body;
            for (int i = 0; i < hooks.Count; i++) o = wrap(hooks[i], o);
            return o;
        }
    }
}

namespace On.RoR2
{
    public static partial class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public static readonly HookList<hook_TakeDamageProcess, orig_TakeDamageProcess> takeDamageProcess =
            new HookList<hook_TakeDamageProcess, orig_TakeDamageProcess>((h, o) => (s, d) => h(o, s, d));
        public static event hook_TakeDamageProcess TakeDamageProcess { add => takeDamageProcess.Add(value); remove => takeDamageProcess.Remove(value); }
    }

    public static partial class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        public static readonly HookList<hook_PreMove, orig_PreMove> preMove =
            new HookList<hook_PreMove, orig_PreMove>((h, o) => (s, dt) => h(o, s, dt));
        public static event hook_PreMove PreMove { add => preMove.Add(value); remove => preMove.Remove(value); }

        public delegate void orig_UpdateVelocity(global::RoR2.CharacterMotor self, ref Vector3 currentVelocity, float deltaTime);
        public delegate void hook_UpdateVelocity(orig_UpdateVelocity orig, global::RoR2.CharacterMotor self, ref Vector3 currentVelocity, float deltaTime);
        public static readonly HookList<hook_UpdateVelocity, orig_UpdateVelocity> updateVelocity =
            new HookList<hook_UpdateVelocity, orig_UpdateVelocity>((h, o) => (global::RoR2.CharacterMotor s, ref Vector3 v, float dt) => h(o, s, ref v, dt));
        public static event hook_UpdateVelocity UpdateVelocity { add => updateVelocity.Add(value); remove => updateVelocity.Remove(value); }
    }

    public static partial class EquipmentSlot
    {
        public delegate void orig_FixedUpdate(global::RoR2.EquipmentSlot self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.EquipmentSlot self);
        public static readonly HookList<hook_FixedUpdate, orig_FixedUpdate> fixedUpdate =
            new HookList<hook_FixedUpdate, orig_FixedUpdate>((h, o) => s => h(o, s));
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }

    public static partial class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        /// <summary>
        /// Unlike MonoMod's generated On.RoR2.CharacterBody, which offers RecalculateStats as an
        /// event, this stub has only the list, so hooks reach it only through recalculateStats.Add.
        /// </summary>
        public static readonly HookList<hook_RecalculateStats, orig_RecalculateStats> recalculateStats =
            new HookList<hook_RecalculateStats, orig_RecalculateStats>((h, o) => s => h(o, s));
    }
}

namespace On.EntityStates
{
    public static partial class GenericCharacterMain
    {
        public delegate void orig_GatherInputs(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_GatherInputs(orig_GatherInputs orig, global::EntityStates.GenericCharacterMain self);
        public static readonly HookList<hook_GatherInputs, orig_GatherInputs> gatherInputs =
            new HookList<hook_GatherInputs, orig_GatherInputs>((h, o) => s => h(o, s));
        public static event hook_GatherInputs GatherInputs { add => gatherInputs.Add(value); remove => gatherInputs.Remove(value); }

        public delegate void orig_HandleMovements(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_HandleMovements(orig_HandleMovements orig, global::EntityStates.GenericCharacterMain self);
        public static readonly HookList<hook_HandleMovements, orig_HandleMovements> handleMovements =
            new HookList<hook_HandleMovements, orig_HandleMovements>((h, o) => s => h(o, s));
        public static event hook_HandleMovements HandleMovements { add => handleMovements.Add(value); remove => handleMovements.Remove(value); }

        public delegate void orig_ProcessJump(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_ProcessJump(orig_ProcessJump orig, global::EntityStates.GenericCharacterMain self);
        public static readonly HookList<hook_ProcessJump, orig_ProcessJump> processJump =
            new HookList<hook_ProcessJump, orig_ProcessJump>((h, o) => s => h(o, s));
        public static event hook_ProcessJump ProcessJump { add => processJump.Add(value); remove => processJump.Remove(value); }

        public delegate void orig_PerformInputs(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_PerformInputs(orig_PerformInputs orig, global::EntityStates.GenericCharacterMain self);
        public static readonly HookList<hook_PerformInputs, orig_PerformInputs> performInputs =
            new HookList<hook_PerformInputs, orig_PerformInputs>((h, o) => s => h(o, s));
        public static event hook_PerformInputs PerformInputs { add => performInputs.Add(value); remove => performInputs.Remove(value); }

        public delegate void orig_ApplyJumpVelocity(global::RoR2.CharacterMotor characterMotor, global::RoR2.CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault);
        public delegate void hook_ApplyJumpVelocity(orig_ApplyJumpVelocity orig, global::RoR2.CharacterMotor characterMotor, global::RoR2.CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault);
        public static readonly HookList<hook_ApplyJumpVelocity, orig_ApplyJumpVelocity> applyJumpVelocity =
            new HookList<hook_ApplyJumpVelocity, orig_ApplyJumpVelocity>((h, o) => (m, b, hb, vb, v) => h(o, m, b, hb, vb, v));
        public static event hook_ApplyJumpVelocity ApplyJumpVelocity { add => applyJumpVelocity.Add(value); remove => applyJumpVelocity.Remove(value); }
    }
}
