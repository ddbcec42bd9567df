/*
 * Keeps the Shiv's ammo count and starts reloads through the body's "Weapon" state machine.
 * ShivClipSkillDef.IsReady asks Has before a skill may fire, Consume takes shots off, and Refill
 * sets the count back to full. On the local player, Update creates the HUD and records reload key
 * presses. On the authority, FixedUpdate starts a ShivReload state in two cases: the clip is empty
 * outside a slide, or a key press is less than 0.4 s old. It waits for the weapon machine to be in
 * its main state.
 */
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using ShivMod.Modules;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// Keeps the Shiv's gun in a magazine: the count lives on the body, a
    /// reload starts by itself when the clip is empty, and the reload key
    /// starts one toward a full clip.
    /// </summary>
    public sealed class ShivWeaponClip : MonoBehaviour
    {
        public const int clipSize = 10;
        public const int altFireCost = 4;
        public const float baseReloadDuration = 2.8f;

        /// <summary>
        /// Stays null until InitConfig binds it; Update ignores the key until then.
        /// </summary>
        public static ConfigEntry<KeyCode> reloadKey;

        RoR2.CharacterBody body;
        EntityStateMachine weaponMachine;
        ShivDeadlockMovement movement;
        ShivAmmoHud hud;

        public int Ammo { get; private set; } = clipSize;

        /// <summary>
        /// The count stops entirely while she is sliding.
        /// </summary>
        public bool Infinite { get { return movement != null && movement.Sliding; } }

        public bool Reloading { get { return weaponMachine != null && weaponMachine.state is SkillStates.ShivReload; } }

        public float ReloadProgress { get { return weaponMachine != null && weaponMachine.state is SkillStates.ShivReload reload ? reload.Progress : 0; } }

        bool reloadRequested;
        const float keyRequestWindow = 0.4f;
        /// <summary>
        /// -1 means no pending key press; otherwise it holds the Time.time of the press.
        /// </summary>
        float keyRequestedAt = -1;

        public static void InitConfig()
        {
            if (reloadKey != null)
            {
                return;
            }
            reloadKey = Config.MyConfig.Bind("Shiv Key Map", "Reload", KeyCode.R,
                "Reload Busted Flush (it also reloads by itself when the 10-shot clip is empty).");
        }

        public static ShivWeaponClip Of(RoR2.CharacterBody body)
        {
            return body != null ? body.GetComponent<ShivWeaponClip>() : null;
        }

        public bool Has(int cost)
        {
            // A reload blocks every shot, even while sliding.
            return !Reloading && (Infinite || Ammo >= cost);
        }

        public void Consume(int cost)
        {
            // Firing clears a pending key press, so a reload tapped just before a shot does not
            // fire afterward.
            keyRequestedAt = -1;
            if (!Infinite)
            {
                // Clamped at zero: 3 shots with a cost of 4 leaves 0.
                Ammo = Mathf.Max(0, Ammo - cost);
            }
        }

        public void Refill()
        {
            Ammo = clipSize;
        }

        void Awake()
        {
            body = GetComponent<RoR2.CharacterBody>();
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            movement = GetComponent<ShivDeadlockMovement>();
        }

        void OnDisable()
        {
            if (hud != null)
            {
                Destroy(hud.gameObject);
            }
        }

        bool IsLocalPlayer()
        {
            if (body == null || !body.hasEffectiveAuthority)
            {
                return false;
            }
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user != null && user.cachedBody == body;
        }

        void Update()
        {
            if (!IsLocalPlayer())
            {
                return;
            }
            if (hud == null)
            {
                hud = ShivAmmoHud.Create(this);
            }
            // The key is ignored when the clip is already full or UI has focus.
            if (!LocalUserManager.GetFirstLocalUser().isUIFocused && reloadKey != null
                && Input.GetKeyDown(reloadKey.Value) && Ammo < clipSize)
            {
                keyRequestedAt = Time.time;
            }
        }

        void FixedUpdate()
        {
            if (body == null || !body.hasEffectiveAuthority || weaponMachine == null || Reloading)
            {
                return;
            }
            // A press at 5.0 s expires at any tick after 5.4 s, so it only counts if the weapon
            // machine returns to its main state within that window.
            if (keyRequestedAt >= 0 && Time.time - keyRequestedAt > keyRequestWindow)
            {
                keyRequestedAt = -1;
            }
            // Empty reloads unless she is sliding; otherwise only a recent key
            // press asks for one.
            reloadRequested = (Ammo == 0 && !Infinite) || keyRequestedAt >= 0;
            // Requiring the main state keeps a reload from cutting off another weapon state.
            if (reloadRequested && Ammo < clipSize && weaponMachine.IsInMainState())
            {
                reloadRequested = false;
                keyRequestedAt = -1;
                weaponMachine.SetNextState(new SkillStates.ShivReload());
            }
        }
    }

    /// <summary>
    /// IsReady also says whether the clip holds enough charges for the skill.
    /// </summary>
    public class ShivClipSkillDef : SteppedSkillDef
    {
        public int ammoCost = 1;

        public override bool IsReady(RoR2.GenericSkill skillSlot)
        {
            if (!base.IsReady(skillSlot))
            {
                return false;
            }
            ShivWeaponClip clip = skillSlot != null ? ShivWeaponClip.Of(skillSlot.characterBody) : null;
            // A body with no clip component is never limited by ammo.
            return clip == null || clip.Has(ammoCost);
        }
    }
}
