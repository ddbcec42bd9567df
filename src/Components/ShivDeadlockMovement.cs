/*
 * Adds dash, slide, crouch, mantle and stamina air-jump movement to one RoR2 body, reshapes its
 * ground and air velocity, and remaps its keyboard skill keys. Init binds the config entries once
 * and installs MonoMod hooks on CharacterMotor, GenericCharacterMain and EquipmentSlot; the static
 * hooks find a body's component through two dictionaries that OnEnable fills and OnDisable
 * empties. Update latches key presses for the local player. FixedUpdate on the authority advances
 * stamina and the dash, slide, crouch and mantle state, and the UpdateVelocity hook writes the
 * motor velocity from that state after the stock update runs. Animation state goes to other
 * clients as a small snapshot whenever it changes.
 */
using BepInEx.Configuration;
using RoR2;
using ShivMod.Modules.Config;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {
    // Deadlock-style dash, slide, mantle and air movement for Shiv. Distances are in metres and
    // speeds in metres per second.
    public sealed class ShivDeadlockMovement : MonoBehaviour {
        /// <summary>
        /// Metres per inch, the factor behind the inch figures in the comments: 425 in/s × 0.0254
        /// gives dashJumpVerticalSpeed's 10.795 m/s, and 160 in gives mantleMaxHeight's 4.064 m.
        /// </summary>
        private const float SourceUnit = 0.0254f;

        /// <summary>
        /// Stamina cap. Every dash, stamina air jump and dash-jump spends one whole point, so from
        /// full the body can chain three such moves before regen.
        /// </summary>
        public const int maxStamina = 3;
        /// <summary>
        /// About one point every 6 s (1 / 0.166667). FixedUpdate cuts it to 0.75×, one point per 8
        /// s, during the jump penalty, and pauses it entirely while dashing.
        /// </summary>
        public const float staminaRegenPerSecond = 0.166667f;

        /// <summary>
        /// Ground dash speed is distance over duration, 11.5 / 0.72 ≈ 15.97 m/s, held for the whole
        /// 0.72 s; TryStartDash raises it to the body's current horizontal speed when that is
        /// faster.
        /// </summary>
        private const float groundDashDistance = 11.5f;
        private const float groundDashDuration = 0.72f;
        /// <summary>
        /// Air dash speed is 9 / 0.51 ≈ 17.65 m/s before the same raise; its last airDashEaseTime
        /// blends toward dashEndSpeed.
        /// </summary>
        private const float airDashDistance = 9f;
        private const float airDashDuration = 0.51f;
        /// <summary>
        /// Floor for the air dash's exit speed as a fraction of dash speed: 17.65 × 0.2 ≈ 3.53 m/s,
        /// though TryStartDash also keeps it at least at the pre-dash speed and at run speed.
        /// </summary>
        private const float airDashEndVelocityScale = 0.2f; // m_flDashEndVelocityScale
        /// <summary>
        /// Seconds into a ground dash, handed with dashAge and stamina to
        /// ShivMovementMath.GetDashJump, whose result decides whether a jump during the dash
        /// becomes a dash-jump.
        /// </summary>
        private const float dashJumpEnd = 0.55f;
        /// <summary>
        /// Vertical launch floor for a dash-jump; OnJumped takes the larger of this and the stock
        /// jump's vertical speed and adds 8 %, so at least 10.795 × 1.08 ≈ 11.66 m/s.
        /// </summary>
        private const float dashJumpVerticalSpeed = 10.795f; // 425 in/s

        // Feather burst spawned on a dash-jump, loaded once.
        private static GameObject dashJumpEffect;

        /// <summary>
        /// Read in Update only for the local player; a press queues a dash for the next
        /// FixedUpdate.
        /// </summary>
        public static ConfigEntry<KeyCode> dashKey;

        /// <summary>
        /// The held state drives sliding and crouching; a fresh press can start a slide even on
        /// ground the body was already standing on.
        /// </summary>
        public static ConfigEntry<KeyCode> slideKey;

        /// <summary>
        /// Gate for KeyMapActive, which also turns the remap off while a gamepad is the input
        /// source.
        /// </summary>
        public static ConfigEntry<bool> deadlockKeyMap;

        /// <summary>
        /// When on, grounded velocity goes through GroundStep; when off, the stock grounded
        /// velocity is left as it is.
        /// </summary>
        public static ConfigEntry<bool> groundMovement;

        /// <summary>
        /// Base friction per second. GroundStep uses it directly; SlideStep multiplies its slide
        /// friction factors by it, with 5 as the fallback when the entry is unbound.
        /// </summary>
        public static ConfigEntry<float> groundFriction;

        /// <summary>
        /// Acceleration factor: GroundStep adds at most this × deltaTime × wish speed per tick.
        /// </summary>
        public static ConfigEntry<float> groundAcceleration;

        /// <summary>
        /// Speed floor used when computing ground friction, so a slow body still stops in bounded
        /// time instead of decaying toward zero forever.
        /// </summary>
        public static ConfigEntry<float> groundStopSpeed;

        /// <summary>
        /// TryMantle refuses when this is unbound or off, which covers both the jump-press path and
        /// the push-into-wall path.
        /// </summary>
        public static ConfigEntry<bool> mantleEnabled;

        /// <summary>
        /// Distance fed to ShivMovementMath.DashJumpSpeedForDistance when a dash-jump launches;
        /// OnJumped uses 28 when the entry is unbound.
        /// </summary>
        public static ConfigEntry<float> dashJumpDistance;
        /// <summary>
        /// Air drag acts only on horizontal speed above run speed and never takes it below run
        /// speed. Example at a 0.02 s tick: 12 m/s loses 2 × 0.02 = 0.04, and 20 m/s, past
        /// airDragHighSpeed, loses 0.08.
        /// </summary>
        private const float airDragLow = 2f; // m/s^2 of drag above run speed.
        private const float airDragHigh = 4f; // m/s^2 of drag above airDragHighSpeed.
        private const float airDragHighSpeed = 14f;
        /// <summary>
        /// Starting and sustaining thresholds differ: a slide needs 8.89 m/s to begin but ends only
        /// once its speed drops under 4.318 m/s.
        /// </summary>
        private const float slideMinActivationSpeed = 8.89f; // m_flSlideMinActivationSpeed, 350 in/s.
        private const float slideMinSustainSpeed = 4.318f; // m_flSlideMinSustainSpeed, 170 in/s.
        /// <summary>
        /// Floor for a slide started out of a dash, so a ground dash at ≈15.97 m/s enters the slide
        /// at 16.51 m/s.
        /// </summary>
        private const float dashSlideSpeed = 16.51f; // m_flSlideMinDashSpeedRequired.
        /// <summary>
        /// Stamped by TryStartSlide into slideReadyTime; TryForceSlide neither checks nor sets it.
        /// </summary>
        private const float slideCooldown = 0.85f; // m_flSlideCooldownTime.
        /// <summary>
        /// Slide friction factors are multiplied by groundFriction and applied in proportion to
        /// speed. With the default 5 at a 0.02 s tick, a 12 m/s slide loses 12 × 0.05 × 5 × 0.02 =
        /// 0.06 m/s per tick in the grace time and 12 × 0.8 × 5 × 0.02 = 0.96 after it.
        /// </summary>
        private const float slideFlatFriction = 0.8f; // m_flFlatFriction after the grace time.
        private const float slideFlatGraceFriction = 0.05f; // m_flFlatGraceFriction for the first 0.6 s.
        private const float slideFlatGraceTime = 0.6f;
        /// <summary>
        /// Replaces the flat factor on any slope of slideSlopeMinDeg or more, whether the slide
        /// runs downhill or uphill.
        /// </summary>
        private const float slideSlopeFriction = 0.15f;
        private const float slideUphillFriction = 1.25f;
        /// <summary>
        /// Slope handling begins at 8° while the acceleration ramp is measured from 5°, so the
        /// gentlest sloped slide already sits at t = 3/40 = 0.075: acceleration ≈ 13.37 m/s² and
        /// cap ≈ 31.05 m/s.
        /// </summary>
        private const float slideSlopeMinDeg = 8f;
        private const float slideAccMinSlopeDeg = 5f;
        private const float slideAccMaxSlopeDeg = 45f;
        /// <summary>
        /// Downhill acceleration and its speed cap are lerped over
        /// slideAccMinSlopeDeg..slideAccMaxSlopeDeg; at 25° (t = 0.5) they are ≈ 17.15 m/s² and ≈
        /// 34.29 m/s.
        /// </summary>
        private const float slideMinSlopeAccel = 12.7f; // 500 in/s^2 .. 850, metres.
        private const float slideMaxSlopeAccel = 21.59f;
        private const float slideMinSlopeMaxSpeed = 30.48f; // 1,200 in/s .. 1,500.
        private const float slideMaxSlopeMaxSpeed = 38.1f;
        /// <summary>
        /// Steering limit, passed to ShivMovementMath.SteerSlide in radians per tick: at 0.02 s,
        /// 90° × π/180 × 0.02 ≈ 0.031 rad.
        /// </summary>
        private const float slideTurnDegreesPerSecond = 90f;
        /// <summary>
        /// Speed taken off a slide when jumping out of it; OnJumped never lets the result fall
        /// under run speed.
        /// </summary>
        private const float slideLeapSpeedPenalty = 2.54f; // ShivMod's own. 100 in/s.
        private const float airDashEaseTime = 0.12f; // Eases an air dash toward its end speed over its last 0.12 s.
        /// <summary>
        /// UpdateSlide counts time off the ground and ends the slide once this is exceeded; a
        /// landing before then resumes the slide with the faster of the slide and air velocity.
        /// </summary>
        private const float slideAirGrace = 0.35f; // Airborne time a slide survives.
        /// <summary>
        /// FindLedge's upper limit on rise above the feet, and the height from which it probes down
        /// for a top.
        /// </summary>
        private const float mantleMaxHeight = 4.064f; // 160 in, Deadlock's tallest mantle.
        /// <summary>
        /// Added to the capsule radius for the length of FindLedge's wall ray.
        /// </summary>
        private const float mantleReach = 0.45f;
        /// <summary>
        /// How long UpdateAutoMantle must see the body pushing into something midair before it
        /// tries a mantle without a jump press.
        /// </summary>
        private const float mantlePushTime = 0.06f; // ~3 ticks at 50 Hz.
        private const float mantleBlockedMaxSpeed = 1.5239999f; // 60 in/s: above it, a ledge against the face isn't blocking the push.
        /// <summary>
        /// EndMantle's exit velocity is run speed times this along the mantle direction, so a 7 m/s
        /// run speed leaves the ledge at 4.2 m/s.
        /// </summary>
        private const float mantleExitSpeedScale = 0.6f; // m_flMantleExitSpeedScale.
        /// <summary>
        /// Scales the gravity share that slows an uphill slide in SlideStep; at 1 the full
        /// along-slope component of gravity applies.
        /// </summary>
        private const float uphillGravityScale = 1f; // m_flUphillGravityScale.
        /// <summary>
        /// ConfigureStepping raises the motor's step offset to at least this, and FindLedge casts
        /// its grounded wall ray just above it so ordinary steps are not taken for walls.
        /// </summary>
        private const float maxStepHeight = 0.6f;
        /// <summary>
        /// Lower bound ConfigureStepping sets on the kinematic motor's MaxStableDenivelationAngle.
        /// </summary>
        private const float maxStableDenivelationAngle = 100f;
        private const float jumpRegenPenalty = 0.25f;
        /// <summary>
        /// Length of the slower-regen window that Launch starts; only the stamina air jump calls
        /// Launch.
        /// </summary>
        private const float jumpRegenPenaltyDuration = 5f;

        /// <summary>
        /// Order matters: entry i is read into mappedButtons[i], 0 to 3 being the four abilities, 4
        /// alt fire and 5 melee; MeleeKeyDown reads index 5 directly.
        /// </summary>
        public static ConfigEntry<KeyCode>[] mappedKeys;
        /// <summary>
        /// Read by the EquipmentSlot hook in place of the stock Equipment action while the key map
        /// is active.
        /// </summary>
        public static ConfigEntry<KeyCode> equipmentKey;
        /// <summary>
        /// Kept between ticks because PushState builds each tick's state on the previous one; the
        /// hook copies it into the input bank every tick.
        /// </summary>
        private InputBankTest.ButtonState equipmentButton;
        /// <summary>
        /// Looked up lazily by ApplyKeyMap; stays null when the body has no extra skill slot input
        /// component.
        /// </summary>
        private ExtraSkillSlots.ExtraInputBankTest extraInputs;

        /// <summary>
        /// Consulted by the HandleMovements hook, which forces sprinting on and off from move
        /// input.
        /// </summary>
        public static ConfigEntry<bool> autoSprint;

        /// <summary>
        /// When off, the air branch of the velocity hook leaves the stock air velocity untouched.
        /// </summary>
        public static ConfigEntry<bool> sourceAirMovement;

        /// <summary>
        /// Static and shared by all bodies. The entity-state and equipment hooks only have a
        /// GameObject, so they look the component up here; the motor hooks use active below. Both
        /// are filled in OnEnable and emptied in OnDisable, so a disabled component's body gets
        /// stock behaviour.
        /// </summary>
        private static readonly Dictionary<GameObject, ShivDeadlockMovement> byObject = new Dictionary<GameObject, ShivDeadlockMovement>();
        /// <summary>
        /// Keyed by CharacterMotor for the PreMove and UpdateVelocity hooks; a body without a motor
        /// is never added.
        /// </summary>
        private static readonly Dictionary<CharacterMotor, ShivDeadlockMovement> active = new Dictionary<CharacterMotor, ShivDeadlockMovement>();
        /// <summary>
        /// Reflected fields of the stock main state. If a lookup fails the field is null:
        /// ProcessJump then runs only the stock code, and HandleMovements stops forcing the sprint
        /// input.
        /// </summary>
        private static readonly FieldInfo jumpInputField = typeof(EntityStates.GenericCharacterMain).GetField("jumpInputReceived", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly FieldInfo sprintInputField = typeof(EntityStates.GenericCharacterMain).GetField("sprintInputReceived", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Makes Init run once, so hooks are not added twice.
        /// </summary>
        private static bool hooksInstalled;

        /// <summary>
        /// Cached in Awake; bodyMachine is the state machine named Body, and InNormalMovement
        /// treats its absence as normal movement.
        /// </summary>
        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest inputBank;
        private EntityStateMachine bodyMachine;

        /// <summary>
        /// Fractional so regen accrues every tick; each spender requires at least 1 and subtracts a
        /// whole point.
        /// </summary>
        private float stamina = maxStamina;
        /// <summary>
        /// Set by a key press in Update and consumed at the next FixedUpdate, since GetKeyDown is
        /// only true for one rendered frame and a physics tick could miss it.
        /// </summary>
        private bool dashQueued;
        /// <summary>
        /// Dash state. dashGrounded is fixed when the dash starts and picks ground or air behaviour
        /// for its whole length; dashAge counts fixed time, and dashEndSpeed only matters for an
        /// air dash.
        /// </summary>
        private bool dashing;
        private bool dashGrounded;
        private float dashAge;
        private float dashSpeed;
        private float dashEndSpeed;
        private float dashDuration;
        /// <summary>
        /// Horizontal speed just before the dash, kept only for the debug log.
        /// </summary>
        private float dashStartSpeed;
        /// <summary>
        /// Fixed time at which the debug log samples speed after a dash ends; zero means no sample
        /// is pending.
        /// </summary>
        private float dashSampleTime;
        private const float dashSampleDelay = 0.25f;
        private Vector3 dashDirection;

        /// <summary>
        /// Created lazily in Update for the local player and destroyed in OnDisable.
        /// </summary>
        private ShivStaminaHud hud;
        private ShivAbilityBarHud abilityBar;
        private ShivHealthBarHud healthBar;

        /// <summary>
        /// slideHeld is refreshed every frame; slidePressed latches a fresh press until FixedUpdate
        /// clears it after the slide checks.
        /// </summary>
        private bool slideHeld;
        private bool slidePressed;
        private bool sliding;
        /// <summary>
        /// Previous tick's grounded state, stored at the end of FixedUpdate so the next tick can
        /// detect a landing.
        /// </summary>
        private bool wasGrounded;
        private float slideAge;
        private float slideReadyTime;
        /// <summary>
        /// Horizontal slide velocity carried between ticks; SlideStep advances it and derives the
        /// motor velocity from it, and jumps read it as the carried speed.
        /// </summary>
        private Vector3 slideVelocity;
        /// <summary>
        /// Fixed time until which stamina regenerates at 0.75×.
        /// </summary>
        private float regenPenaltyUntil;
        private float slideAirTime;
        /// <summary>
        /// Stamina air jumps taken since last grounded; reset on each grounded tick and passed to
        /// ShivMovementMath.CanAirJump.
        /// </summary>
        private int airJumpsUsed;

        /// <summary>
        /// Multiplies the wish speed in GroundStep while crouched, so a 7 m/s run speed becomes ≈
        /// 5.12 m/s.
        /// </summary>
        private const float crouchSpeedScale = 0.7307692f;
        private const float crouchCameraDrop = 0.55f;
        private bool crouching;
        /// <summary>
        /// Crouch state received from the authority's snapshot; the Crouching property returns it
        /// on non-authoritative copies.
        /// </summary>
        private bool remoteCrouching;
        private CameraTargetParams.CameraParamsOverrideHandle crouchCamera;

        /// <summary>
        /// Mantle state: the rising phase lifts the body to the top, then it moves over onto it.
        /// mantleVerticalTime and mantleHorizontalTime come from the per-type tables and bound both
        /// phases.
        /// </summary>
        private bool mantling;
        private bool mantleRising;
        private float mantleAge;
        private float mantleVerticalTime;
        private float mantleHorizontalTime;
        /// <summary>
        /// Airborne time spent pushing into something; reset whenever the push condition lapses.
        /// </summary>
        private float mantlePushAge;
        private Vector3 mantleTop;
        private Vector3 mantleDirection;

        /// <summary>
        /// Set on the first authoritative FixedUpdate so ConfigureStepping runs once.
        /// </summary>
        private bool steppingConfigured;

        /// <summary>
        /// Set at a dash-jump so TrackDashJump can log the distance covered when the body lands.
        /// </summary>
        private bool dashJumpTracking;
        private Vector3 dashJumpStartPosition;

        /// <summary>
        /// Debug timers for ReportSlowGround: how long the slow condition has lasted, and when the
        /// next report may log.
        /// </summary>
        private float slowGroundTime;
        private float nextSlowGroundReport;

        /// <summary>
        /// Animator cache for MovementAnimator; animatorChecked means the parameter scan of the
        /// current animator has run.
        /// </summary>
        private Animator modelAnimator;
        private bool animatorChecked;
        private bool animatorHasMovement;
        private bool animatorHasMantle;

        /// <summary>
        /// Bits for held states, compared between snapshots to decide whether to send.
        /// </summary>
        private const byte FlagDashing = 1;
        private const byte FlagSliding = 2;
        private const byte FlagMantling = 4;
        private const byte FlagCrouching = 8;
        /// <summary>
        /// Bits for one-shot animation triggers, OR-ed into netTriggers as they happen and cleared
        /// after each snapshot is built.
        /// </summary>
        private const byte TriggerDash = 1;
        private const byte TriggerSlide = 2;
        private const byte TriggerJump = 4;
        private const byte TriggerMantle = 8;
        private const byte TriggerDashJump = 16;

        /// <summary>
        /// Fetched lazily by the GatherInputs hook.
        /// </summary>
        private ShivKillingBlowAim killingBlowAim;
        /// <summary>
        /// Cached HUD for the equipment labels; equipmentLabelOverridden records that labels were
        /// rewritten, so they are handed back to the stock display when the map turns off or the
        /// component is disabled.
        /// </summary>
        private RoR2.UI.HUD labelHud;
        private bool equipmentLabelOverridden;

        // Camera offsets while sliding and dashing.
        private const float slideCameraDrop = 0.7f;
        /// <summary>
        /// Added to ShivCameraController.cameraFov in AddCameraOverride.
        /// </summary>
        private const float slideCameraFov = 6f;
        private const float dashCameraFov = 8f;
        private CameraTargetParams cameraTargetParams;
        private CameraTargetParams.CameraParamsOverrideHandle slideCamera;
        private CameraTargetParams.CameraParamsOverrideHandle dashCamera;
        /// <summary>
        /// Marks a slide started by TryForceSlide: UpdateSlide keeps it going without the slide key
        /// held, and SlideStep passes it to SteerSlide.
        /// </summary>
        private bool forcedSlide;

        /// <summary>
        /// The authority reports its own crouch state; every other copy reports what the last
        /// received snapshot said.
        /// </summary>
        public bool Crouching {
            get {
                if (body == null || !body.hasEffectiveAuthority) {
                    return remoteCrouching;
                }
                return crouching;
            }
        }

        public float Stamina {
            get { return stamina; }
        }

        public bool IsDashing {
            get { return dashing; }
        }

        public bool Sliding {
            get { return sliding; }
        }

        /// <summary>
        /// Binds every config entry and installs every hook on the first call only. Instances
        /// null-check the config entries in most places, so they fall back to defaults if this has
        /// not run.
        /// </summary>
        public static void Init() {
            if (hooksInstalled) {
                return;
            }
            hooksInstalled = true;
            dashKey = MyConfig.Bind("Shiv Movement", "Dash key", KeyCode.LeftShift, "Deadlock dash (uses one stamina).");
            slideKey = MyConfig.Bind("Shiv Movement", "Slide key", KeyCode.LeftControl, "Press while moving fast (or hold into a dash / landing) to slide.");
            dashJumpDistance = MyConfig.Bind("Shiv Movement", "Dash-jump distance", 28f, "Metres a dash-jump carries over flat ground. Deadlock's is 19 (m_flDashJumpDistanceInMeters); 28 suits RoR2's larger maps.");
            autoSprint = MyConfig.Bind("Shiv Movement", "Automatic sprint", true, "Sprint whenever moving, as in Deadlock (Shift is the dash key).");
            sourceAirMovement = MyConfig.Bind("Shiv Movement", "Deadlock air movement", true, "Keep air momentum above run speed instead of RoR2's fast air braking.");

            // PreMove records the tick's entry velocity, which UpdateVelocity then reshapes after
            // the stock update.
            On.RoR2.CharacterMotor.UpdateVelocity += CharacterMotor_UpdateVelocity;
            On.RoR2.CharacterMotor.PreMove += CharacterMotor_PreMove;

            deadlockKeyMap = MyConfig.Bind("Shiv Key Map", "Deadlock key map", true, "Use Deadlock's keys for Shiv: M1 fire, M2 alt fire, 1-4 abilities (RoR2's M2/Shift/R skill keys are ignored for Shiv).");
            // Entry order is the mappedButtons index order that ApplyKeyMap and KeepPressClaims
            // rely on.
            mappedKeys = new[] {
                MyConfig.Bind("Shiv Key Map", "Ability 1 Serrated Knives", KeyCode.Alpha1, ""),
                MyConfig.Bind("Shiv Key Map", "Ability 2 Slice and Dice", KeyCode.Alpha2, ""),
                MyConfig.Bind("Shiv Key Map", "Ability 3 Bloodletting", KeyCode.Alpha3, ""),
                MyConfig.Bind("Shiv Key Map", "Ability 4 Killing Blow", KeyCode.Alpha4, ""),
                MyConfig.Bind("Shiv Key Map", "Alt fire", KeyCode.Mouse1, ""),
                MyConfig.Bind("Shiv Key Map", "Melee", KeyCode.Q, "Tap: light melee. Hold: heavy melee."),
            };
            equipmentKey = MyConfig.Bind("Shiv Key Map", "Equipment", KeyCode.Z, "Equipment key while the Deadlock key map is on (RoR2's Q is Shiv's melee; Z is Deadlock's first item-active key).");

            // Input hooks: the equipment key, forced sprint, the key remap before input gathering,
            // jump carry-over and dash-jumps, jump presses turned into mantles or air jumps, and
            // press-claim upkeep after inputs run.
            On.RoR2.EquipmentSlot.FixedUpdate += EquipmentSlot_FixedUpdate;
            On.EntityStates.GenericCharacterMain.HandleMovements += GenericCharacterMain_HandleMovements;
            On.EntityStates.GenericCharacterMain.GatherInputs += GenericCharacterMain_GatherInputs;
            On.EntityStates.GenericCharacterMain.ApplyJumpVelocity += GenericCharacterMain_ApplyJumpVelocity;
            On.EntityStates.GenericCharacterMain.ProcessJump += GenericCharacterMain_ProcessJump;
            On.EntityStates.GenericCharacterMain.PerformInputs += GenericCharacterMain_PerformInputs;

            groundMovement = MyConfig.Bind("Shiv Movement", "Deadlock ground movement", true, "Source-style ground friction/acceleration instead of RoR2's instant speed changes.");
            groundFriction = MyConfig.Bind("Shiv Movement", "Ground friction", 5f, "Source sv_friction equivalent; slide friction values are multipliers of this.");
            groundAcceleration = MyConfig.Bind("Shiv Movement", "Ground acceleration", 10f, "Source sv_accelerate equivalent.");
            groundStopSpeed = MyConfig.Bind("Shiv Movement", "Ground stop speed", 2.032f, "Friction floor (m/s), Source sv_stopspeed 80 su/s.");
            mantleEnabled = MyConfig.Bind("Shiv Movement", "Mantle", true, "Climb ledges up to ~4 m by jumping at them or pushing into them in the air.");
        }

        /// <summary>
        /// Caches the body's components; OnEnable, which Unity calls after Awake, relies on motor
        /// being set here to register in active.
        /// </summary>
        private void Awake() {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            inputBank = GetComponent<InputBankTest>();
            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        /// <summary>
        /// Widens step and ledge handling so the body walks up steps of maxStepHeight and stays
        /// stable over sharper changes in ground angle. Mathf.Max only ever raises the motor's
        /// values. The flag is set first, so a body with no motor is not retried every tick.
        /// </summary>
        private void ConfigureStepping() {
            steppingConfigured = true;
            if (motor == null) {
                return;
            }
            motor.stepOffset = Mathf.Max(motor.stepOffset, maxStepHeight);
            motor.stepHandlingMethod = KinematicCharacterController.StepHandlingMethod.Extra;
            motor.ledgeHandling = true;
            var kcc = motor.Motor;
            if (kcc != null) {
                kcc.MaxStableDenivelationAngle = Mathf.Max(kcc.MaxStableDenivelationAngle, maxStableDenivelationAngle);
            }
        }

        /// <summary>
        /// Registers in both lookups; without a motor the body is reachable only through byObject.
        /// </summary>
        private void OnEnable() {
            if (motor != null) active[motor] = this;
            byObject[gameObject] = this;
        }

        /// <summary>
        /// Unregisters so the hooks treat this body as stock, destroys the HUD pieces, drops camera
        /// overrides with no blend, clears crouch and lets the stock bindings redraw the equipment
        /// label.
        /// </summary>
        private void OnDisable() {
            if (motor != null) active.Remove(motor);
            byObject.Remove(gameObject);
            if (hud != null) Object.Destroy(hud.gameObject);
            RemoveCameraOverride(ref slideCamera, 0f);
            RemoveCameraOverride(ref dashCamera, 0f);
            RemoveCameraOverride(ref crouchCamera, 0f);
            crouching = false;
            if (abilityBar != null) Object.Destroy(abilityBar.gameObject);
            if (healthBar != null) Object.Destroy(healthBar.gameObject);
            if (equipmentLabelOverridden) { equipmentLabelOverridden = false; InputBindingDisplayController.onBindingsChanged?.Invoke(); }
        }

        /// <summary>
        /// True only for the authority copy whose body is the first local user's cached body, so
        /// other players and any further local users get false.
        /// </summary>
        internal bool IsLocalPlayer() {
            if (body == null || !body.hasEffectiveAuthority) {
                return false;
            }
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user != null && user.cachedBody == body;
        }

        /// <summary>
        /// Per-frame input for the local player only: creates the HUDs on demand, updates the
        /// equipment label and latches key presses for FixedUpdate; keys are ignored while UI has
        /// focus.
        /// </summary>
        private void Update() {
            if (!IsLocalPlayer()) {
                return;
            }
            if (hud == null) {
                hud = ShivStaminaHud.Create(this);
            }
            // The ability and health bars are created only while ShivHudSettings.UseDeadlockHud is
            // on.
            if (ShivHudSettings.UseDeadlockHud) {
                if (abilityBar == null) {
                    abilityBar = ShivAbilityBarHud.Create(this, body);
                }
                if (healthBar == null) {
                    healthBar = ShivHealthBarHud.Create(body);
                }
            }
            UpdateEquipmentLabel();
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            if (!user.isUIFocused && dashKey != null && Input.GetKeyDown(dashKey.Value)) {
                dashQueued = true;
            }
            slideHeld = !user.isUIFocused && slideKey != null && Input.GetKey(slideKey.Value);
            // A press registers only while the key counts as held, so it shares slideHeld's UI
            // focus check.
            if (slideHeld && Input.GetKeyDown(slideKey.Value)) {
                slidePressed = true;
            }
        }

        /// <summary>
        /// Runs on the authority with a motor only. Order matters: regen, a queued dash (which may
        /// end a slide), slide update or start, crouch, dash timing, mantle update or auto-mantle,
        /// debug logs, the dash camera, animator sync and the network snapshot; wasGrounded is
        /// written last so the next tick's landing test compares against this tick.
        /// </summary>
        private void FixedUpdate() {
            if (body == null || motor == null || !body.hasEffectiveAuthority) {
                return;
            }
            if (!steppingConfigured) {
                ConfigureStepping();
            }
            // Example: within 5 s of an air jump, one 0.02 s tick adds 0.166667 × 0.75 × 0.02 ≈
            // 0.0025 stamina.
            float regen = staminaRegenPerSecond * (Time.fixedTime < regenPenaltyUntil ? 0.75f : 1f);
            if (!dashing) {
                stamina = Mathf.Min(maxStamina, stamina + regen * Time.fixedDeltaTime);
            }
            bool grounded = motor.isGrounded;
            if (grounded) {
                airJumpsUsed = 0;
            }
            // A dash cancels a slide only when there is a point to pay for it, so a press below
            // one point leaves the slide running.
            if (dashQueued) {
                dashQueued = false;
                if (sliding && stamina >= 1f) {
                    EndSlide(); // A dash cancels a slide.
                }
                TryStartDash();
            }
            if (sliding) {
                UpdateSlide();
            } else if (slidePressed || (slideHeld && ((grounded && !wasGrounded) || dashing))) {
                TryStartSlide();
            }
            // Cleared every tick so one press is tried on one tick only.
            slidePressed = false;
            UpdateCrouch(grounded);
            if (dashing) {
                UpdateDash(Time.fixedDeltaTime);
            }
            if (mantling) {
                UpdateMantle();
            } else {
                UpdateAutoMantle(grounded);
            }
            // Debug: dashSampleDelay after a dash ends, logs the speeds before, during and after
            // it.
            if (dashSampleTime > 0f && Time.fixedTime >= dashSampleTime) {
                dashSampleTime = 0f;
                if (ShivDebug.Enabled) {
                    Log.Info($"[ShivMove] {(dashGrounded ? "ground" : "air")} dash: before {dashStartSpeed:0.0} m/s, dash {dashSpeed:0.0}, end {(dashGrounded ? dashSpeed : dashEndSpeed):0.0}, {dashSampleDelay} s later {new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude:0.0} m/s" + (grounded ? " (grounded)" : ""));
                }
            }
            TrackDashJump(grounded);
            ReportSlowGround(grounded);
            // The dash camera (priority 4) sits above the slide (3) and crouch (2) overrides; a
            // dash started during a slide also takes the slide's camera drop.
            if (dashing && !dashCamera.isValid) {
                dashCamera = AddCameraOverride(sliding ? slideCameraDrop : 0f, dashCameraFov, 0.08f, 4f);
            } else if (!dashing && dashCamera.isValid) {
                RemoveCameraOverride(ref dashCamera, 0.35f);
            }
            SyncAnimator();
            SendAnimationIfChanged();
            wasGrounded = grounded;
        }

        /// <summary>
        /// Crouch is the held slide key on the ground with no slide, dash or mantle, in the main
        /// state. Only a change adds or removes the camera override; GroundStep reads crouching to
        /// lower the wish speed.
        /// </summary>
        private void UpdateCrouch(bool grounded) {
            bool crouch = slideHeld && grounded && !sliding && !dashing && !mantling && InNormalMovement();
            if (crouch == crouching) {
                return;
            }
            crouching = crouch;
            if (crouch) {
                crouchCamera = AddCameraOverride(crouchCameraDrop, 0f, 0.15f, 2f);
            } else {
                RemoveCameraOverride(ref crouchCamera, 0.2f);
            }
        }

        /// <summary>
        /// Normal movement means the Body state machine runs GenericCharacterMain or a subclass of
        /// it; a body without that machine always counts as normal.
        /// </summary>
        private bool InNormalMovement() {
            return bodyMachine == null || bodyMachine.state is EntityStates.GenericCharacterMain;
        }

        // Starts a slide while on the ground and fast enough; out of a dash, at least at the dash-slide speed.
        private void TryStartSlide() {
            // Requires ground, no mantle, an elapsed cooldown and the main state.
            if (!motor.isGrounded || mantling || Time.fixedTime < slideReadyTime || !InNormalMovement()) {
                return;
            }
            Vector3 horizontal = motor.velocity;
            horizontal.y = 0f;
            float speed = horizontal.magnitude;
            Vector3 dir = speed > 0.1f ? horizontal / speed : Vector3.zero;
            // A dash skips the activation speed check: it donates its direction and a speed of at
            // least dashSlideSpeed, and ends. Otherwise a body under slideMinActivationSpeed,
            // including a nearly still one whose direction is zero, cannot slide.
            if (dashing) {
                dir = dashDirection;
                speed = Mathf.Max(speed, dashSlideSpeed);
                dashing = false;
            } else if (speed < slideMinActivationSpeed) {
                return;
            }
            slideVelocity = dir * speed;
            slideAge = 0f;
            slideAirTime = 0f;
            forcedSlide = false;
            sliding = true;
            SetSlideCamera(true);
            AnimateSlide(0);
            // The cooldown counts from the slide's start, not its end.
            slideReadyTime = Time.fixedTime + slideCooldown;
        }

        /// <summary>
        /// Does nothing unless a slide is running, so the camera is only restored once.
        /// </summary>
        private void EndSlide() {
            if (!sliding) {
                return;
            }
            sliding = false;
            forcedSlide = false;
            SetSlideCamera(false);
        }

        /// <summary>
        /// Called once per FixedUpdate while sliding; SlideStep in the motor hook changes the
        /// speed, and this only decides when the slide ends.
        /// </summary>
        private void UpdateSlide() {
            slideAge += Time.fixedDeltaTime;
            if (!InNormalMovement()) {
                EndSlide(); // Killing blow, stun, and anything else that takes the state over.
                return;
            }
            // While airborne the slide key is not checked, so a midair release ends the slide only
            // after landing, or when slideAirGrace runs out.
            if (!motor.isGrounded) {
                slideAirTime += Time.fixedDeltaTime;
                if (slideAirTime > slideAirGrace) {
                    EndSlide();
                }
                return;
            }
            if (slideAirTime > 0f) {
                // Back on the ground after a short hop: keep the faster of the slide and what the air left.
                Vector3 after = new Vector3(motor.velocity.x, 0f, motor.velocity.z);
                if (after.sqrMagnitude > slideVelocity.sqrMagnitude) {
                    slideVelocity = after;
                }
                slideAirTime = 0f;
            }
            // Ends on release unless forced, or once SlideStep has slowed it under the sustain
            // speed; a forced slide still ends on speed.
            if ((!slideHeld && !forcedSlide) || slideVelocity.magnitude < slideMinSustainSpeed) {
                EndSlide();
            }
        }

        /// <summary>
        /// Debug label for the dominant input direction relative to aim: mostly along the aim gives
        /// W, against it S, to its right D and to its left A.
        /// </summary>
        private string HeldDebug() {
            if (inputBank == null) {
                return "-";
            }
            Vector3 move = new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z);
            if (move.sqrMagnitude < 0.01f) {
                return "nothing";
            }
            Vector3 facing = new Vector3(inputBank.aimDirection.x, 0f, inputBank.aimDirection.z).normalized;
            float forward = Vector3.Dot(move.normalized, facing);
            float right = Vector3.Dot(move.normalized, Vector3.Cross(Vector3.up, facing));
            return Mathf.Abs(forward) >= Mathf.Abs(right) ? (forward >= 0f ? "W" : "S") : (right >= 0f ? "D" : "A");
        }

        // A midair jump that costs one stamina, applied directly to the motor.
        private bool TryAirJump() {
            // Refused during a dash or mantle or outside the main state;
            // ShivMovementMath.CanAirJump decides from the jumps used and the stamina.
            if (!InNormalMovement() || dashing || mantling || !ShivMovementMath.CanAirJump(airJumpsUsed, stamina)) {
                return false;
            }
            airJumpsUsed++;
            stamina--;
            Vector3 v = motor.velocity;
            Vector3 input = inputBank != null ? inputBank.moveVector : Vector3.zero;
            input.y = 0f;
            Vector3 horizontal = new Vector3(v.x, 0f, v.z);
            // With input held, horizontal velocity turns to the input direction at the larger of
            // current speed and run speed scaled by input: 10 m/s with full left input and a 7 m/s
            // run speed gives 10 m/s left. Without input it keeps its direction and speed.
            if (input.sqrMagnitude > 0.01f) {
                horizontal = input.normalized * Mathf.Max(horizontal.magnitude, body.moveSpeed * Mathf.Min(1f, input.magnitude));
            }
            v = horizontal;
            // Vertical speed is set, not added, to 3 % over the body's jump power, so any downward
            // speed from falling is cancelled.
            v.y = body.jumpPower * 1.03f;
            Launch(v);
            return true;
        }

        /// <summary>
        /// Starts the regen penalty, ungrounds the body for 0.1 s so ground probing doesn't grab it
        /// again at once, sets the velocity outright and fires the jump trigger locally and for the
        /// network snapshot.
        /// </summary>
        private void Launch(Vector3 velocity) {
            regenPenaltyUntil = Time.fixedTime + jumpRegenPenaltyDuration;
            motor.Motor.ForceUnground(0.1f);
            motor.velocity = velocity;
            Animator jumpAnimator = MovementAnimator();
            if (jumpAnimator != null) {
                jumpAnimator.SetTrigger(jumpTrigger);
                netTriggers |= TriggerJump;
            }
        }

        // Looks for a mantlable top: a wall within reach, a walkable surface above it within mantle
        // height, room for the body on it and a clear path up and over.
        private bool FindLedge(Vector3 direction, out Vector3 top) {
            // top stays zero on every failed check.
            top = Vector3.zero;
            if (motor.capsuleCollider == null) {
                return false;
            }
            float radius = motor.capsuleCollider.radius;
            float height = motor.capsuleCollider.height;
            Vector3 foot = body.footPosition;
            int mask = (int)LayerIndex.world.mask;
            // Grounded, the wall ray starts just above step height so a step the motor climbs is
            // not read as a wall; airborne, it starts 0.25 m above the feet.
            float probeHeight = motor.isGrounded ? maxStepHeight + 0.05f : 0.25f;
            // The hit must be wall-like: a normal pointing more than 30° up or down from
            // horizontal (|y| over 0.5) is floor or ceiling and rejected.
            if (!Physics.Raycast(foot + Vector3.up * probeHeight, direction, out RaycastHit hit, radius + mantleReach, mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(hit.normal.y) > 0.5f) {
                return false;
            }
            // wall points horizontally into the wall, taken from the hit normal rather than the
            // move direction.
            Vector3 wall = -new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
            // Probe point just above the mantle limit and radius + 0.15 m past the wall face, over
            // where the body would stand; it must be empty, or the wall goes on above the limit.
            Vector3 probe = new Vector3(hit.point.x, foot.y + mantleMaxHeight + 0.05f, hit.point.z) + wall * (radius + 0.15f);
            if (Physics.CheckSphere(probe, 0.1f, mask, QueryTriggerInteraction.Ignore)) {
                return false;
            }
            // The downward ray stops probeHeight above the feet, so any top it finds lies above
            // the wall ray. The top must be walkable: normal.y of at least 0.7, no steeper than
            // about 45.6°.
            if (!Physics.Raycast(probe, Vector3.down, out hit, mantleMaxHeight + 0.05f - probeHeight, mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.7f) {
                return false;
            }
            top = hit.point;
            float riseHeight = top.y - foot.y;
            // Example: feet at y 0 and a top at y 2.0 give a 2.0 m rise, within 0 < rise ≤ 4.064.
            if (riseHeight <= 0f || riseHeight > mantleMaxHeight) {
                return false;
            }
            // The body's capsule, slightly thinned and lifted 0.05 m, must fit on the top.
            if (Physics.CheckCapsule(top + Vector3.up * (radius + 0.05f), top + Vector3.up * (height - radius + 0.05f), radius * 0.95f, mask, QueryTriggerInteraction.Ignore)) {
                return false;
            }
            // Headroom: nothing may sit over the current head within the rise plus 0.1 m.
            if (Physics.Raycast(foot + Vector3.up * height, Vector3.up, riseHeight + 0.1f, mask, QueryTriggerInteraction.Ignore)) {
                return false;
            }
            // Path over: a horizontal ray at top height plus radius + 0.1 m, from above the feet
            // to above the top, must be clear.
            Vector3 from = new Vector3(foot.x, top.y + radius + 0.1f, foot.z);
            Vector3 delta = new Vector3(top.x, from.y, top.z) - from;
            return !Physics.Raycast(from, delta.normalized, delta.magnitude, mask, QueryTriggerInteraction.Ignore);
        }

        private bool TryMantle(Vector3 direction) {
            if (mantleEnabled == null || !mantleEnabled.Value || mantling || !InNormalMovement()) {
                return false;
            }
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) {
                return false;
            }
            if (!FindLedge(direction.normalized, out Vector3 top)) {
                return false;
            }
            // The mantle type is the first bracket in mantleTypeMaxHeights that the rise doesn't
            // exceed: 2.0 m is over 1.6256 but not over 2.4384, so type 1, with 0.3 s up and 0.15
            // s over. Anything higher stops at the last type.
            float rise = top.y - body.footPosition.y;
            int type = 0;
            while (type < mantleTypeMaxHeights.Length - 1 && rise > mantleTypeMaxHeights[type]) {
                type++;
            }
            mantleVerticalTime = mantleVerticalTimes[type];
            mantleHorizontalTime = mantleHorizontalTimes[type];
            mantleTop = top;
            // Direction runs from the feet to the top point and is used for the move-over phase,
            // the landing test and the exit velocity.
            mantleDirection = new Vector3(top.x - body.footPosition.x, 0f, top.z - body.footPosition.z).normalized;
            mantleAge = 0f;
            mantleRising = true;
            mantling = true;
            // A mantle overrides a dash and a slide, zeroes velocity and ungrounds the body so it
            // can rise.
            dashing = false;
            EndSlide();
            motor.Motor.ForceUnground(0.1f);
            motor.velocity = Vector3.zero;
            AnimateMantle(type);
            return true;
        }

        // A jump press airborne, aimed at a ledge (move direction, or aim while standing still).
        private bool TryJumpMantle() {
            // Runs on any jump press, grounded or not. Move input under 0.5 in magnitude counts as
            // standing still, and the flattened aim is used instead.
            if (inputBank == null) {
                return false;
            }
            Vector3 direction = new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z);
            if (direction.sqrMagnitude < 0.25f) {
                direction = new Vector3(inputBank.aimDirection.x, 0f, inputBank.aimDirection.z);
            }
            return TryMantle(direction);
        }

        // Airborne, pushing into something that stops the body (or pressing jump) tries a mantle.
        private void UpdateAutoMantle(bool grounded) {
            // Ground contact, a non-main state or a missing input bank resets the push timer.
            if (grounded || inputBank == null || !InNormalMovement()) {
                mantlePushAge = 0f;
                return;
            }
            Vector3 direction = new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z);
            // A push is move input of at least 0.5 that the body isn't already travelling along
            // faster than mantleBlockedMaxSpeed; moving sideways or away also counts.
            if (direction.sqrMagnitude < 0.25f || Vector3.Dot(new Vector3(motor.velocity.x, 0f, motor.velocity.z), direction.normalized) > mantleBlockedMaxSpeed) {
                mantlePushAge = 0f;
                return;
            }
            mantlePushAge += Time.fixedDeltaTime;
            // jump.down is the held button, so holding jump tries on every pushing tick; otherwise
            // a try waits for mantlePushTime, about three 0.02 s ticks. A failed try keeps the
            // timer, so it is retried each tick while the push lasts.
            if (inputBank.jump.down || mantlePushAge >= mantlePushTime) {
                if (TryMantle(direction)) {
                    mantlePushAge = 0f;
                }
            }
        }

        /// <summary>
        /// Ends the mantle when the state is taken over, when the move-over phase reaches or passes
        /// the top, or at a timeout of both durations plus 0.3 s (0.65 s for type 0).
        /// </summary>
        private void UpdateMantle() {
            mantleAge += Time.fixedDeltaTime;
            Vector3 foot = body.footPosition;
            Vector3 toTop = new Vector3(mantleTop.x - foot.x, 0f, mantleTop.z - foot.z);
            bool bodyLanded = !mantleRising && (toTop.magnitude < 0.08f || Vector3.Dot(toTop, mantleDirection) <= 0f);
            if (!InNormalMovement() || bodyLanded || mantleAge > mantleVerticalTime + mantleHorizontalTime + 0.3f) {
                EndMantle();
                return;
            }
            // Re-forced every tick of the rise, so the motor keeps treating the body as airborne
            // until it reaches top height.
            if (mantleRising) {
                motor.Motor.ForceUnground(0.1f);
            }
        }

        /// <summary>
        /// The exit velocity is applied only if the main state is still running; a state that took
        /// over keeps its own velocity.
        /// </summary>
        private void EndMantle() {
            if (!mantling) {
                return;
            }
            mantling = false;
            mantlePushAge = 0f;
            if (InNormalMovement()) {
                motor.velocity = mantleDirection * body.moveSpeed * mantleExitSpeedScale;
            }
        }

        // Mantle velocity: straight up the ledge, then onto the top.
        private Vector3 MantleVelocity(float deltaTime) {
            Vector3 foot = body.footPosition;
            float target = mantleTop.y + 0.05f;
            // The rise ends on reaching within 0.02 m of top + 0.05 m, or 0.15 s past its planned
            // time.
            if (mantleRising) {
                if (foot.y >= target - 0.02f || mantleAge > mantleVerticalTime + 0.15f) {
                    mantleRising = false;
                }
            }
            if (mantleRising) {
                // Speed is remaining height over remaining rise time, floored at one tick, so a
                // slow rise catches up: a 2 m rise in 0.3 s starts at 2.05 / 0.3 ≈ 6.8 m/s, and
                // once time has run out the gap is covered in one tick.
                return Vector3.up * (Mathf.Max(0f, target - foot.y) / Mathf.Max(mantleVerticalTime - mantleAge, deltaTime));
            }
            Vector3 toTop = new Vector3(mantleTop.x - foot.x, 0f, mantleTop.z - foot.z);
            float remaining = Mathf.Max(mantleVerticalTime + mantleHorizontalTime - mantleAge, 0.05f);
            // Move-over speed is remaining distance over remaining time (at least 0.05 s), capped
            // at 12 m/s, with no vertical part.
            return mantleDirection * Mathf.Min(toTop.magnitude / remaining, 12f);
        }

        // A ground dash holds its speed; an air dash eases toward its end speed over its last airDashEaseTime.
        private float CurrentDashSpeed() {
            if (dashGrounded) {
                return dashSpeed;
            }
            // Smoothstep easing: for a 0.51 s air dash the blend runs from 0.39 s to 0.51 s; at
            // 0.45 s, t = 0.5 and the speed is halfway, so 17.65 and 7 m/s give ≈ 12.3.
            float t = Mathf.InverseLerp(dashDuration - airDashEaseTime, dashDuration, dashAge);
            return Mathf.Lerp(dashSpeed, dashEndSpeed, t * t * (3f - 2f * t));
        }

        /// <summary>
        /// Only clears the flag: no end speed is applied and no dash sample is scheduled.
        /// </summary>
        public void CancelDash() {
            dashing = false;
        }

        /// <summary>
        /// Refused while dashing, mantling, dead or outside the main state; a lack of stamina also
        /// flashes the HUD.
        /// </summary>
        private void TryStartDash() {
            if (dashing || mantling || !body.healthComponent.alive) {
                return;
            }
            if (stamina < 1f) {
                if (hud != null) { hud.NoStamina(); }
                return;
            }
            if (bodyMachine != null && !(bodyMachine.state is EntityStates.GenericCharacterMain)) {
                return;
            }
            // Direction preference: move input, else the flattened aim, else the transform's
            // forward.
            Vector3 direction = inputBank != null ? inputBank.moveVector : Vector3.zero;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f && inputBank != null) {
                direction = inputBank.aimDirection;
                direction.y = 0f;
            }
            if (direction.sqrMagnitude < 0.0001f) {
                direction = transform.forward;
            }
            dashDirection = direction.normalized;
            dashGrounded = motor.isGrounded;
            dashDuration = dashGrounded ? groundDashDuration : airDashDuration;
            // Dash speed never drops below current horizontal speed: at 20 m/s an air dash goes
            // 20, not 17.65. For a still body with a 7 m/s run speed, the end speed is max(3.53,
            // 0, 7) = 7.
            dashSpeed = (dashGrounded ? groundDashDistance : airDashDistance) / dashDuration;
            float wasSpeed = new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude;
            dashSpeed = Mathf.Max(dashSpeed, wasSpeed);
            dashEndSpeed = Mathf.Max(dashSpeed * airDashEndVelocityScale, wasSpeed, body.moveSpeed);
            dashStartSpeed = new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude;
            dashAge = 0f;
            dashing = true;
            stamina -= 1f;
            AnimateDash();
        }

        // Holds velocity at the dash speed for the dash's duration; an air dash ends at its end speed.
        private void UpdateDash(float deltaTime) {
            dashAge += deltaTime;
            // On timeout a ground dash leaves its velocity to ground movement while an air dash
            // snaps to dashEndSpeed; either way the debug sample is scheduled.
            if (dashAge >= dashDuration) {
                if (!dashGrounded) {
                    motor.velocity = dashDirection * dashEndSpeed;
                }
                dashing = false;
                dashSampleTime = Time.fixedTime + dashSampleDelay;
                return;
            }
            Vector3 v = dashDirection * CurrentDashSpeed();
            // A ground dash keeps the motor's vertical speed so it follows slopes and falls; an
            // air dash is held level.
            v.y = dashGrounded ? motor.velocity.y : 0f;
            motor.velocity = v;
        }

        // Remembered from PreMove so acceleration can be measured as an increment: UpdateVelocity
        // edits currentVelocity in place, so entry and exit are one thing by the time any hook sees it.
        private Vector3 preMoveVelocity;
        private bool preMoveCaptured;

        /// <summary>
        /// Records the entry velocity, before the stock PreMove runs, for registered bodies only.
        /// </summary>
        private static void CharacterMotor_PreMove(On.RoR2.CharacterMotor.orig_PreMove orig, CharacterMotor self, float deltaTime) {
            if (active.TryGetValue(self, out ShivDeadlockMovement controller)) {
                controller.preMoveVelocity = self.velocity;
                controller.preMoveCaptured = true;
            }
            orig(self, deltaTime);
        }

        // Velocity shaping runs after CharacterMotor's own UpdateVelocity, so overriding the
        // horizontal components is safe.
        private static void CharacterMotor_UpdateVelocity(On.RoR2.CharacterMotor.orig_UpdateVelocity orig, CharacterMotor self, ref Vector3 currentVelocity, float deltaTime) {
            // Unregistered motors run only the stock update.
            if (!active.TryGetValue(self, out ShivDeadlockMovement controller)) {
                orig(self, ref currentVelocity, deltaTime);
                return;
            }
            // PreMove captures the physics tick's entry velocity; without it, current velocity is used.
            Vector3 before = controller.preMoveCaptured ? controller.preMoveVelocity : currentVelocity;
            controller.preMoveCaptured = false;
            orig(self, ref currentVelocity, deltaTime);
            // Priority: a mantle replaces the whole velocity, then a dash its horizontal part,
            // then a grounded slide; ground and air shaping apply only in the main state.
            if (controller.mantling) {
                currentVelocity = controller.MantleVelocity(deltaTime);
                return;
            }
            if (controller.dashing) {
                Vector3 dashVelocity = controller.dashDirection * controller.CurrentDashSpeed();
                currentVelocity.x = dashVelocity.x;
                currentVelocity.z = dashVelocity.z;
                // An air dash also zeroes vertical speed, so gravity doesn't act during it.
                if (!controller.dashGrounded) {
                    currentVelocity.y = 0f;
                }
                return;
            }
            // Only grounded slides are shaped here; within slideAirGrace an airborne slide falls
            // through to the air handling.
            if (controller.sliding && self.isGrounded) {
                controller.SlideStep(self, ref currentVelocity, deltaTime);
                return;
            }
            if (controller.body == null || !controller.InNormalMovement()) {
                return;
            }
            if (self.isGrounded) {
                if (groundMovement != null && groundMovement.Value) {
                    controller.GroundStep(self, before, ref currentVelocity, deltaTime);
                }
                return;
            }
            if (sourceAirMovement == null || !sourceAirMovement.Value) {
                return;
            }
            // Air: accelerate toward the wished speed, and above run speed lose speed only to a
            // small drag instead of RoR2's fast air braking.
            Vector3 horiz = new Vector3(before.x, 0f, before.z);
            Vector3 wish = self.moveDirection;
            wish.y = 0f;
            float moveSpeed = controller.body.moveSpeed;
            float wishSpeed = Mathf.Min(1f, wish.magnitude) * moveSpeed;
            float airAccel = controller.body.acceleration * self.airControl;
            if (wish.sqrMagnitude > 0.0001f) {
                Vector3 wishDir = wish.normalized;
                // Only the deficit along the wish direction is added, capped by airAccel ×
                // deltaTime: at 12 m/s along the wish with a 7 m/s wish speed nothing is added, so
                // input can't push speed past run speed, though sideways input still adds.
                float add = Mathf.Clamp(wishSpeed - Vector3.Dot(horiz, wishDir), 0f, airAccel * deltaTime);
                horiz += wishDir * add;
            }
            float speed = horiz.magnitude;
            if (speed > moveSpeed) {
                float drag = speed > airDragHighSpeed ? airDragHigh : airDragLow;
                // Over run speed the excess decays by drag only; under it with no input, speed
                // falls toward zero at airAccel per second.
                horiz *= Mathf.Max(moveSpeed, speed - drag * deltaTime) / speed;
            } else if (wish.sqrMagnitude <= 0.0001f) {
                horiz = Vector3.MoveTowards(horiz, Vector3.zero, airAccel * deltaTime);
            }
            currentVelocity.x = horiz.x;
            currentVelocity.z = horiz.z;
        }

        /// <summary>
        /// Ground move from the entry velocity: friction, then acceleration toward the wish, then
        /// laying the result along the ground surface.
        /// </summary>
        private void GroundStep(CharacterMotor self, Vector3 before, ref Vector3 currentVelocity, float deltaTime) {
            Vector3 groundNormal = self.Motor.GroundingStatus.GroundNormal;
            Vector3 horiz = new Vector3(before.x, 0f, before.z);
            float speedBefore = horiz.magnitude;
            if (speedBefore > 0.0001f) {
                // Friction uses at least the stop speed: with friction 5 at 0.02 s, 7 m/s drops 7
                // × 5 × 0.02 = 0.7 to 6.3, while 1 m/s drops 2.032 × 5 × 0.02 ≈ 0.2; speed clamps
                // at zero.
                float drop = Mathf.Max(speedBefore, groundStopSpeed.Value) * groundFriction.Value * deltaTime;
                horiz *= Mathf.Max(0f, speedBefore - drop) / speedBefore;
            }
            Vector3 wish = self.moveDirection;
            wish.y = 0f;
            if (wish.sqrMagnitude > 0.0001f) {
                float wishSpeed = Mathf.Min(1f, wish.magnitude) * body.moveSpeed * (crouching ? crouchSpeedScale : 1f);
                Vector3 wishDir = wish.normalized;
                float add = wishSpeed - Vector3.Dot(horiz, wishDir);
                if (add > 0f) {
                    // Gain per tick is at most acceleration × deltaTime × wish speed, e.g. 10 ×
                    // 0.02 × 7 = 1.4 m/s, and never more than the deficit along the wish
                    // direction.
                    horiz += wishDir * Mathf.Min(groundAcceleration.Value * deltaTime * wishSpeed, add);
                }
            }
            float verticalBefore = currentVelocity.y;
            if (horiz.sqrMagnitude > 0.0001f) {
                // Direction follows the ground tangent; ShivMovementMath.AlongSlopeSpeed turns the
                // flat speed and the direction's horizontal share into the speed along it.
                Vector3 slopeDir = self.Motor.GetDirectionTangentToSurface(horiz.normalized, groundNormal).normalized;
                float flatness = new Vector2(slopeDir.x, slopeDir.z).magnitude;
                currentVelocity = slopeDir * ShivMovementMath.AlongSlopeSpeed(horiz.magnitude, flatness);
            } else {
                // Both horizontal and vertical velocity are replaced.
                currentVelocity = Vector3.zero;
            }
            // An upward speed from the stock update that is more than 1 m/s above the
            // slope-following value is kept rather than flattened.
            if (verticalBefore > currentVelocity.y + 1f) {
                currentVelocity.y = verticalBefore;
            }
        }

        // A jump press aimed at a ledge mantles instead of jumping; an airborne press the stock
        // handling doesn't spend becomes a stamina midair jump.
        private static void GenericCharacterMain_ProcessJump(On.EntityStates.GenericCharacterMain.orig_ProcessJump orig, EntityStates.GenericCharacterMain self) {
            // Falls back to stock when the field lookup failed or the body isn't registered or has
            // no motor.
            if (jumpInputField == null || !byObject.TryGetValue(self.outer.gameObject, out ShivDeadlockMovement move) || move.motor == null) {
                orig(self);
                return;
            }
            // Read before the stock code, which may consume the press.
            bool pressed = (bool)jumpInputField.GetValue(self);
            bool grounded = move.motor.isGrounded;
            int jumpsBefore = move.motor.jumpCount;
            string outcome = null;
            // Any jump press tries a mantle first; a mantle clears the press before the stock code
            // runs, so no stock jump happens.
            if (pressed && move.TryJumpMantle()) {
                // A ledge to grab takes the press.
                outcome = "mantle";
            }
            if (outcome != null) {
                jumpInputField.SetValue(self, false);
                orig(self);
            } else {
                orig(self);
                // An airborne press becomes a stamina air jump only if the stock code didn't jump
                // (jumpCount unchanged) and all stock jumps are spent, e.g. jumpCount 1 with
                // maxJumpCount 1.
                if (pressed && !grounded) {
                    outcome = move.motor.jumpCount != jumpsBefore
                        ? "normal jump"
                        : (jumpsBefore >= move.body.maxJumpCount && move.TryAirJump() ? "air jump" : "none");
                }
            }
            // Only airborne outcomes are logged.
            if (outcome != null && !grounded && ShivDebug.Enabled) {
                Log.Info($"[ShivMove] air jump press: jumps {jumpsBefore}/{move.body.maxJumpCount}, held {move.HeldDebug()} -> {outcome}");
            }
        }

        // Keeps the dash's or slide's horizontal speed through a normal jump when it is faster than
        // what the stock jump leaves, then applies dash-jump and slide-jump handling.
        private static void GenericCharacterMain_ApplyJumpVelocity(On.EntityStates.GenericCharacterMain.orig_ApplyJumpVelocity orig, CharacterMotor motor, CharacterBody body, float horizontalBonus, float verticalBonus, bool vault) {
            if (motor == null || !active.TryGetValue(motor, out ShivDeadlockMovement controller)) {
                orig(motor, body, horizontalBonus, verticalBonus, vault);
                return;
            }
            // The carried velocity is read before the stock jump: from the slide when sliding,
            // else the current horizontal velocity. It replaces the stock horizontal only when
            // faster, e.g. a 14 m/s slide over the 7 m/s the stock jump leaves.
            Vector3 carried = controller.sliding ? controller.slideVelocity : new Vector3(motor.velocity.x, 0f, motor.velocity.z);
            orig(motor, body, horizontalBonus, verticalBonus, vault);
            Vector3 stockHorizontal = new Vector3(motor.velocity.x, 0f, motor.velocity.z);
            if (carried.sqrMagnitude > stockHorizontal.sqrMagnitude) {
                motor.velocity = new Vector3(carried.x, motor.velocity.y, carried.z);
            }
            // OnJumped then adds dash-jump and slide-jump handling on top.
            controller.OnJumped();
        }

        /// <summary>
        /// Only a ground dash can become a dash-jump; a jump during one always ends the dash,
        /// whatever GetDashJump decides.
        /// </summary>
        private void OnJumped() {
            if (dashing && dashGrounded) {
                ShivMovementMath.DashJump result = ShivMovementMath.GetDashJump(dashAge, dashJumpEnd, stamina);
                if (result == ShivMovementMath.DashJump.Allowed) {
                    stamina -= 1f;
                    // Forward speed is computed by ShivMovementMath from the configured distance,
                    // the launch speed, gravity (passed as a positive number) and run speed, then
                    // combined with dashSpeed by DashJumpSpeed; the result replaces the whole
                    // velocity.
                    float minLaunch = Mathf.Max(motor.velocity.y, dashJumpVerticalSpeed) * 1.08f;
                    float forward = ShivMovementMath.DashJumpSpeedForDistance(dashJumpDistance != null ? dashJumpDistance.Value : 28f, minLaunch, -Physics.gravity.y, body.moveSpeed);
                    Vector3 launch = dashDirection * ShivMovementMath.DashJumpSpeed(dashSpeed, forward);
                    launch.y = minLaunch;
                    motor.velocity = launch;
                    OnDashJump();
                } else if (result == ShivMovementMath.DashJump.NoStamina && hud != null) {
                    hud.NoStamina();
                }
                if (ShivDebug.Enabled && result != ShivMovementMath.DashJump.Allowed) {
                    Log.Info($"[ShivMove] dash-jump {(result == ShivMovementMath.DashJump.NoStamina ? "without stamina" : "after the window")} ({dashAge:0.00} s into the dash) -> plain jump");
                }
                dashing = false;
            }
            // A slide jump keeps the slide's speed, less a small penalty, and at least run speed.
            if (sliding) {
                // Example: a 12 m/s slide leaps at 12 − 2.54 = 9.46 m/s; an 8 m/s slide with a 7
                // m/s run speed leaps at 7. The vertical speed stays the jump's.
                float leaped = Mathf.Max(0f, slideVelocity.magnitude - slideLeapSpeedPenalty);
                Vector3 jump = slideVelocity.normalized * Mathf.Max(leaped, body.moveSpeed);
                jump.y = motor.velocity.y;
                motor.velocity = jump;
                EndSlide();
            }
        }

        /// <summary>
        /// Plays the sound, marks the trigger for other clients, spawns the effect (prefab loaded
        /// once and cached statically) over the network, and starts landing tracking.
        /// </summary>
        private void OnDashJump() {
            ShivDashJumpSfx.Play(gameObject);
            netTriggers |= TriggerDashJump;
            if (dashJumpEffect == null) {
                dashJumpEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/FeatherEffect");
            }
            if (dashJumpEffect != null) {
                EffectManager.SpawnEffect(dashJumpEffect, new EffectData {
                    origin = body.footPosition,
                    rotation = Util.QuaternionSafeLookRotation(dashDirection)
                }, true);
            }
            dashJumpTracking = true;
            dashJumpStartPosition = body.footPosition;
            dashJumpStartTime = Time.fixedTime;
            if (ShivDebug.Enabled) {
                Log.Info($"[ShivMove] dash-jump at {dashAge:0.00} s into the dash");
            }
        }

        /// <summary>
        /// Ignores the first 0.1 s so the launch tick, still grounded, doesn't count as a landing.
        /// </summary>
        private void TrackDashJump(bool grounded) {
            if (!dashJumpTracking || !grounded || Time.fixedTime - dashJumpStartTime < 0.1f) {
                return;
            }
            dashJumpTracking = false;
            Vector3 travel = body.footPosition - dashJumpStartPosition;
            if (ShivDebug.Enabled) {
                Log.Info($"[ShivMove] dash-jump landed: {new Vector3(travel.x, 0f, travel.z).magnitude:0.0} m in {Time.fixedTime - dashJumpStartTime:0.00} s (height change {travel.y:0.0} m; Deadlock 19 m)");
            }
        }

        // Debug only: when the body moves well below run speed on the ground while input is held,
        // logs the grounding report (rate limited).
        private void ReportSlowGround(bool grounded) {
            if (!ShivDebug.Enabled || !grounded || dashing || sliding || mantling || inputBank == null || !InNormalMovement() || !IsLocalPlayer()) {
                slowGroundTime = 0f;
                return;
            }
            Vector3 move = new Vector3(inputBank.moveVector.x, 0f, inputBank.moveVector.z);
            float speed = new Vector3(motor.velocity.x, 0f, motor.velocity.z).magnitude;
            // Slow means squared input of at least 0.5 and under 75 % of run speed; after 0.3 s of
            // it, at most one report per 3 s.
            if (move.sqrMagnitude < 0.5f || speed >= body.moveSpeed * 0.75f) {
                slowGroundTime = 0f;
                return;
            }
            slowGroundTime += Time.fixedDeltaTime;
            if (slowGroundTime < 0.3f || Time.fixedTime < nextSlowGroundReport) {
                return;
            }
            nextSlowGroundReport = Time.fixedTime + 3f;
            var report = motor.Motor.GroundingStatus;
            Log.Info($"[ShivMove] slow on ground: {speed:0.0} of {body.moveSpeed:0.0} m/s; slope {Vector3.Angle(report.GroundNormal, Vector3.up):0} deg, stable {report.IsStableOnGround}, inner normal {report.InnerGroundNormal:F2}, outer {report.OuterGroundNormal:F2}, at {body.footPosition:F1} ({UnityEngine.SceneManagement.SceneManager.GetActiveScene().name})");
        }

        // Starts a forced slide with a given velocity, for other components.
        public bool TryForceSlide(Vector3 horizontalVelocity) {
            // Unlike TryStartSlide, there is no cooldown or mantle check and no cooldown is
            // stamped; an active dash blocks it.
            if (motor == null || !motor.isGrounded || !InNormalMovement() || dashing) {
                return false;
            }
            horizontalVelocity.y = 0f;
            if (horizontalVelocity.magnitude < slideMinActivationSpeed) {
                return false;
            }
            slideVelocity = horizontalVelocity;
            slideAge = 0f;
            slideAirTime = 0f;
            forcedSlide = true;
            // An already running slide keeps its camera override instead of stacking another.
            if (!sliding) {
                SetSlideCamera(true);
            }
            sliding = true;
            AnimateSlide(0);
            return true;
        }
        // The model's animator, looked up once; null unless its controller has the movement parameters.
        private Animator MovementAnimator() {
            // While no animator is cached it is looked up on each call, and rescanned once found.
            if (modelAnimator == null) {
                animatorChecked = false;
                Transform model = body.modelLocator != null ? body.modelLocator.modelTransform : null;
                if (model != null) {
                    modelAnimator = model.GetComponent<Animator>();
                }
            }
            if (modelAnimator != null && !animatorChecked) {
                animatorChecked = true;
                animatorHasMovement = animatorHasMantle = false;
                // The controller counts as having movement animations if it has the dash trigger;
                // mantle parameters are tracked separately.
                foreach (AnimatorControllerParameter parameter in modelAnimator.parameters) {
                    if (parameter.nameHash == dashTrigger) {
                        animatorHasMovement = true;
                    }
                    if (parameter.nameHash == mantleTrigger) {
                        animatorHasMantle = true;
                    }
                }
            }
            // A null result makes every animation method a no-op and stops network snapshots.
            return animatorHasMovement ? modelAnimator : null;
        }

        /// <summary>
        /// Callers here pass 0; the kind is also kept for the snapshot.
        /// </summary>
        private void AnimateSlide(int kind) {
            Animator animator = MovementAnimator();
            if (animator == null) {
                return;
            }
            animator.SetInteger(slideKindParam, kind);
            animator.SetBool(slidingParam, true);
            animator.SetTrigger(slideTrigger);
            netSlideKind = (byte)kind;
            netTriggers |= TriggerSlide;
        }

        // Air dashes pick a direction relative to the aim: 1 forward, 2 back, 3 left, 4 right.
        private void AnimateDash() {
            Animator animator = MovementAnimator();
            if (animator == null) {
                return;
            }
            // Ground dashes send 0. Example: a dash 30° right of aim gives forward ≈ 0.87 and
            // right 0.5, so 1 (forward).
            int direction = 0;
            if (!dashGrounded) {
                Vector3 facing = inputBank != null ? inputBank.aimDirection : transform.forward;
                facing.y = 0f;
                facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : transform.forward;
                float forward = Vector3.Dot(dashDirection, facing);
                float right = Vector3.Dot(dashDirection, Vector3.Cross(Vector3.up, facing));
                direction = Mathf.Abs(forward) >= Mathf.Abs(right) ? (forward >= 0f ? 1 : 2) : (right >= 0f ? 4 : 3);
            }
            animator.SetInteger(dashDirParam, direction);
            animator.SetBool(dashingParam, true);
            animator.SetTrigger(dashTrigger);
            netDashDirection = (byte)direction;
            netTriggers |= TriggerDash;
        }

        /// <summary>
        /// Restates the held bools every tick so they drop once a dash, slide or mantle ends;
        /// triggers are left to the Animate methods.
        /// </summary>
        private void SyncAnimator() {
            Animator animator = MovementAnimator();
            if (animator == null) {
                return;
            }
            animator.SetBool(dashingParam, dashing);
            animator.SetBool(slidingParam, sliding);
            if (animatorHasMantle) {
                animator.SetBool(mantlingParam, mantling);
            }
        }

        // The mantle clip plays at the speed that fits it into the mantle's duration.
        private void AnimateMantle(int type) {
            Animator animator = MovementAnimator();
            if (animator == null || !animatorHasMantle) {
                return;
            }
            animator.SetInteger(mantleKindParam, type);
            // Example: type 0 fits 0.633 s of clip into 0.2 + 0.15 s, a speed of ≈ 1.81; type 3
            // plays 1.067 s in 0.65 s, ≈ 1.64.
            netMantleSpeed = mantleClipLengths[type] / (mantleVerticalTime + mantleHorizontalTime);
            animator.SetFloat(mantleSpeedParam, netMantleSpeed);
            animator.SetBool(mantlingParam, true);
            animator.SetTrigger(mantleTrigger);
            netMantleKind = (byte)type;
            netTriggers |= TriggerMantle;
        }

        // Movement state flags and one-shot triggers sent to other clients when they change.
        private byte netTriggers;
        /// <summary>
        /// Values of the latest dash, slide and mantle, repeated in every snapshot.
        /// </summary>
        private byte netDashDirection;
        private byte netSlideKind;
        private byte netMantleKind;
        private float netMantleSpeed;

        /// <summary>
        /// Last snapshot sent; animationSent forces the first one out.
        /// </summary>
        private AnimationSnapshot lastSentAnimation;
        private bool animationSent;

        /// <summary>
        /// Wire form of the movement animation state: held flags, one-shot triggers and the
        /// parameters that go with them.
        /// </summary>
        public struct AnimationSnapshot {
            public byte flags;
            public byte triggers;
            public byte dashDirection;
            public byte slideKind;
            public byte mantleKind;
            public float mantleSpeed;
        }

        /// <summary>
        /// Sends on the first call, after any trigger, or when held flags change; the parameter
        /// values change only alongside a trigger, so they always travel. Needs an animator with
        /// the movement parameters and an active network client.
        /// </summary>
        private void SendAnimationIfChanged() {
            if (MovementAnimator() == null || !UnityEngine.Networking.NetworkClient.active) {
                return;
            }
            var snapshot = new AnimationSnapshot {
                flags = (byte)((dashing ? FlagDashing : 0) | (sliding ? FlagSliding : 0) | (mantling ? FlagMantling : 0) | (crouching ? FlagCrouching : 0)),
                triggers = netTriggers,
                dashDirection = netDashDirection,
                slideKind = netSlideKind,
                mantleKind = netMantleKind,
                mantleSpeed = netMantleSpeed,
            };
            // Triggers are cleared once taken into the snapshot, so each fires once remotely.
            netTriggers = 0;
            if (animationSent && snapshot.triggers == 0 && snapshot.flags == lastSentAnimation.flags) {
                return;
            }
            animationSent = true;
            lastSentAnimation = snapshot;
            ShivNetwork.SendMovementAnimation(body, snapshot);
        }

        /// <summary>
        /// Mirrors a received snapshot on this copy: crouch is recorded even without a suitable
        /// animator, held bools and parameters are set, each trigger bit replays its trigger, and
        /// the dash-jump bit plays the sound.
        /// </summary>
        internal void ApplyRemoteAnimation(AnimationSnapshot snapshot) {
            remoteCrouching = (snapshot.flags & FlagCrouching) != 0;
            Animator animator = MovementAnimator();
            if (animator == null) {
                return;
            }
            animator.SetInteger(dashDirParam, snapshot.dashDirection);
            animator.SetInteger(slideKindParam, snapshot.slideKind);
            animator.SetBool(dashingParam, (snapshot.flags & FlagDashing) != 0);
            animator.SetBool(slidingParam, (snapshot.flags & FlagSliding) != 0);
            if (animatorHasMantle) {
                animator.SetInteger(mantleKindParam, snapshot.mantleKind);
                animator.SetFloat(mantleSpeedParam, snapshot.mantleSpeed);
                animator.SetBool(mantlingParam, (snapshot.flags & FlagMantling) != 0);
                if ((snapshot.triggers & TriggerMantle) != 0) {
                    animator.SetTrigger(mantleTrigger);
                }
            }
            if ((snapshot.triggers & TriggerDash) != 0) {
                animator.SetTrigger(dashTrigger);
            }
            if ((snapshot.triggers & TriggerSlide) != 0) {
                animator.SetTrigger(slideTrigger);
            }
            if ((snapshot.triggers & TriggerJump) != 0) {
                animator.SetTrigger(jumpTrigger);
            }
            if ((snapshot.triggers & TriggerDashJump) != 0) {
                ShivDashJumpSfx.Play(gameObject);
            }
        }

        /// <summary>
        /// The slide camera drops and widens at priority 3, blending in over 0.15 s and out over
        /// 0.3 s.
        /// </summary>
        private void SetSlideCamera(bool on) {
            if (on) {
                slideCamera = AddCameraOverride(slideCameraDrop, slideCameraFov, 0.15f, 3f);
            } else {
                RemoveCameraOverride(ref slideCamera, 0.3f);
            }
        }

        /// <summary>
        /// Builds an override from the current camera data with ShivCameraController's position
        /// lowered by drop and its FOV plus fovAdd. Off the local player or without
        /// CameraTargetParams it returns a default, invalid handle.
        /// </summary>
        private CameraTargetParams.CameraParamsOverrideHandle AddCameraOverride(float drop, float fovAdd, float blendIn, float priority) {
            if (cameraTargetParams == null) {
                cameraTargetParams = GetComponent<CameraTargetParams>();
            }
            if (cameraTargetParams == null || !IsLocalPlayer()) {
                return default;
            }
            CharacterCameraParamsData data = cameraTargetParams.currentCameraParamsData;
            data.idealLocalCameraPos = new Vector3(ShivCameraController.shoulderOffset, ShivCameraController.cameraHeight - drop, ShivCameraController.cameraDistance);
            data.fov = ShivCameraController.cameraFov + fovAdd;
            return cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest {
                cameraParamsData = data,
                priority = priority
            }, blendIn);
        }

        /// <summary>
        /// Resets the handle to default, so later calls with the same handle do nothing.
        /// </summary>
        private void RemoveCameraOverride(ref CameraTargetParams.CameraParamsOverrideHandle handle, float blendOut) {
            if (cameraTargetParams != null && handle.isValid) {
                cameraTargetParams.RemoveParamsOverride(handle, blendOut);
            }
            handle = default;
        }

        /// <summary>
        /// Advances the stored horizontal slide velocity one physics tick: steer, choose friction,
        /// apply slope acceleration or uphill drag, apply friction, then lay it along the ground.
        /// </summary>
        private void SlideStep(CharacterMotor self, ref Vector3 currentVelocity, float deltaTime) {
            Vector3 groundNormal = self.Motor.GroundingStatus.GroundNormal;
            float slopeAngle = Vector3.Angle(groundNormal, Vector3.up);
            Vector3 v = slideVelocity;
            float speed = v.magnitude;
            Vector3 wish = self.moveDirection;
            ShivMovementMath.SteerSlide(ref v.x, ref v.z, wish.x, wish.z, slideTurnDegreesPerSecond * Mathf.Deg2Rad * deltaTime, forcedSlide);
            float baseFriction = groundFriction != null ? groundFriction.Value : 5f;
            // Flat friction is low for the first slideFlatGraceTime of the slide, then high.
            float friction = slideAge < slideFlatGraceTime ? slideFlatGraceFriction : slideFlatFriction;
            if (slopeAngle >= slideSlopeMinDeg) {
                // Horizontal direction straight downhill.
                Vector3 down = Vector3.ProjectOnPlane(Vector3.down, groundNormal);
                down.y = 0f;
                down.Normalize();
                // Heading across or down the slope, or nearly stopped, counts as downhill.
                if (speed < 0.01f || Vector3.Dot(v, down) >= 0f) {
                    // Downhill: accelerate with the slope, up to a slope-dependent cap.
                    float t = Mathf.InverseLerp(slideAccMinSlopeDeg, slideAccMaxSlopeDeg, slopeAngle);
                    float accel = Mathf.Lerp(slideMinSlopeAccel, slideMaxSlopeAccel, t);
                    v += down * accel * deltaTime;
                    // The cap depends on the slope too, so a slide faster than it is cut down to
                    // it on the first downhill tick.
                    v = Vector3.ClampMagnitude(v, Mathf.Lerp(slideMinSlopeMaxSpeed, slideMaxSlopeMaxSpeed, t));
                    friction = slideSlopeFriction;
                } else {
                    // Uphill drag is gravity's along-slope share scaled by how directly the slide
                    // faces uphill: straight up a 20° slope it is |g| × sin 20° ≈ 0.34 |g| m/s per
                    // second.
                    float uphill = -Vector3.Dot(v.normalized, down);
                    float drag = Physics.gravity.magnitude * Mathf.Sin(slopeAngle * Mathf.Deg2Rad) * uphill * uphillGravityScale;
                    v = v.normalized * Mathf.Max(0f, speed - drag * deltaTime);
                    friction = slideSlopeFriction;
                }
            }
            speed = v.magnitude;
            if (speed > 0.0001f) {
                // Friction is proportional to speed, so on its own it never stops the slide;
                // UpdateSlide ends it under the sustain speed. Example: 12 m/s on a slope with
                // base 5 loses 12 × 0.15 × 5 × 0.02 = 0.18 per 0.02 s tick.
                v *= Mathf.Max(0f, speed - speed * friction * baseFriction * deltaTime) / speed;
            }
            slideVelocity = v;
            // The motor velocity is the slide's horizontal speed laid along the ground tangent,
            // keeping its magnitude on slopes.
            currentVelocity = v.sqrMagnitude > 0.0001f
                ? self.Motor.GetDirectionTangentToSurface(v.normalized, groundNormal) * v.magnitude
                : Vector3.zero;
        }

        /// <summary>
        /// Fixed time of the last dash-jump, for TrackDashJump.
        /// </summary>
        private float dashJumpStartTime;

        /// <summary>
        /// Forced sprint for the authority: with input over 0.5 and no crouch, the sprint input is
        /// set before the stock handling, and isSprinting is then forced to match, so it also turns
        /// off when the body stops or crouches.
        /// </summary>
        private static void GenericCharacterMain_HandleMovements(On.EntityStates.GenericCharacterMain.orig_HandleMovements orig, EntityStates.GenericCharacterMain self) {
            ShivDeadlockMovement move = null;
            bool sprint = autoSprint != null && autoSprint.Value && byObject.TryGetValue(self.outer.gameObject, out move) && move.body.hasEffectiveAuthority && move.inputBank != null;
            bool wantSprint = sprint && move.inputBank.moveVector.magnitude > 0.5f && !move.crouching;
            if (wantSprint && sprintInputField != null) {
                sprintInputField.SetValue(self, true);
            }
            orig(self);
            if (sprint && move.body.isSprinting != wantSprint) {
                move.body.isSprinting = wantSprint;
            }
        }

        // Applies the key map and the killing blow aim before the stock input gathering.
        private static void GenericCharacterMain_GatherInputs(On.EntityStates.GenericCharacterMain.orig_GatherInputs orig, EntityStates.GenericCharacterMain self) {
            // Local player only. Mapped buttons are written into the input bank before the stock
            // gathering so that it reads them.
            if (byObject.TryGetValue(self.outer.gameObject, out ShivDeadlockMovement move) && move.inputBank != null && move.IsLocalPlayer()) {
                if (KeyMapActive()) {
                    move.ApplyKeyMap();
                }
                // The Killing Blow aim component is found once and then processes the input bank
                // every tick.
                if (move.killingBlowAim == null) {
                    move.killingBlowAim = move.GetComponent<ShivKillingBlowAim>();
                }
                if (move.killingBlowAim != null) {
                    move.killingBlowAim.Process(move.inputBank);
                }
            }
            orig(self);
        }

        // Equipment key: read the mapped key instead of the Equipment action, since RoR2's Q is Shiv's melee.
        private static void EquipmentSlot_FixedUpdate(On.RoR2.EquipmentSlot.orig_FixedUpdate orig, EquipmentSlot self) {
            if (KeyMapActive() && self != null && byObject.TryGetValue(self.gameObject, out ShivDeadlockMovement move) && move.inputBank != null && move.IsLocalPlayer()) {
                LocalUser user = LocalUserManager.GetFirstLocalUser();
                // No local user or a focused UI counts as released.
                bool inMenu = user == null || user.isUIFocused;
                move.equipmentButton.PushState(!inMenu && Input.GetKey(equipmentKey.Value));
                move.inputBank.activateEquipment = move.equipmentButton;
            }
            orig(self);
        }

        // Gamepad stays on the real binds.
        private static bool KeyMapActive() {
            if (deadlockKeyMap == null || !deadlockKeyMap.Value) {
                return false;
            }
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Without a local user or an event system the keyboard map counts as active.
            return user == null || user.eventSystem == null || user.eventSystem.currentInputSource != RoR2.UI.MPEventSystem.InputSource.Gamepad;
        }

        // Shows the mapped equipment key on the HUD's equipment binding labels while the key map is on.
        private void UpdateEquipmentLabel() {
            if (!KeyMapActive() || equipmentKey == null) {
                if (equipmentLabelOverridden) {
                    equipmentLabelOverridden = false;
                    InputBindingDisplayController.onBindingsChanged?.Invoke();
                }
                return;
            }
            // The HUD and its Equipment labels are found once, the last HUD targeting this body
            // winning; until one exists nothing is shown.
            if (labelHud == null) {
                equipmentLabels.Clear();
                foreach (RoR2.UI.HUD candidate in RoR2.UI.HUD.readOnlyInstanceList) {
                    if (candidate != null && candidate.targetBodyObject == gameObject && candidate.mainContainer != null) {
                        labelHud = candidate;
                    }
                }
                if (labelHud == null) {
                    return;
                }
                foreach (InputBindingDisplayController display in labelHud.mainContainer.GetComponentsInChildren<InputBindingDisplayController>(true)) {
                    if (display.actionName != "Equipment") {
                        continue;
                    }
                    TMPro.TextMeshProUGUI label = display.guiLabel != null ? display.guiLabel : display.GetComponent<TMPro.TextMeshProUGUI>();
                    if (label != null) {
                        equipmentLabels.Add(label);
                    }
                }
            }
            string text = ShivAbilityBarHud.KeyLabel(equipmentKey.Value);
            foreach (TMPro.TextMeshProUGUI label in equipmentLabels) {
                // Text is assigned only when it differs, since this runs every frame.
                if (label != null && label.text != text) {
                    label.text = text;
                }
            }
            equipmentLabelOverridden = true;
        }

        /// <summary>
        /// Kept between ticks so PushState can tell presses from holds and press claims survive;
        /// indices follow mappedKeys.
        /// </summary>
        private readonly InputBankTest.ButtonState[] mappedButtons = new InputBankTest.ButtonState[6]; // skill1..4, AltFire, Melee
        /// <summary>
        /// Equipment labels of labelHud, rebuilt each time labelHud is found.
        /// </summary>
        private readonly List<TMPro.TextMeshProUGUI> equipmentLabels = new List<TMPro.TextMeshProUGUI>();

        // Rise above which the next mantle type applies.
        private static readonly float[] mantleTypeMaxHeights = {
            1.6256f, 2.4384f, 3.2512f, 4.064f
        };

        // Rise and move-over durations per mantle type.
        private static readonly float[] mantleVerticalTimes = { 0.2f, 0.3f, 0.4f, 0.5f };
        /// <summary>
        /// Total mantle times per type are 0.35, 0.45, 0.6 and 0.65 s; UpdateMantle ends a mantle
        /// 0.3 s past these at the latest.
        /// </summary>
        private static readonly float[] mantleHorizontalTimes = { 0.15f, 0.15f, 0.20f, 0.15f };

        // Animator parameters of Shiv's movement animations.
        private static readonly int dashTrigger = Animator.StringToHash("dlDash");
        /// <summary>
        /// Parameter hashes; MovementAnimator checks a controller for dashTrigger and mantleTrigger
        /// to decide what it supports.
        /// </summary>
        private static readonly int dashDirParam = Animator.StringToHash("dlDashDir");
        private static readonly int dashingParam = Animator.StringToHash("dlDashing");

        private static readonly int slideTrigger = Animator.StringToHash("dlSlide");
        private static readonly int slideKindParam = Animator.StringToHash("dlSlideKind");
        private static readonly int slidingParam = Animator.StringToHash("dlSliding");

        private static readonly int jumpTrigger = Animator.StringToHash("dlJump");

        private static readonly int mantleTrigger = Animator.StringToHash("dlMantle");
        private static readonly int mantleKindParam = Animator.StringToHash("dlMantleKind");
        private static readonly int mantlingParam = Animator.StringToHash("dlMantling");
        private static readonly int mantleSpeedParam = Animator.StringToHash("dlMantleSpeed");

        // Mantle clip lengths per mantle type, in seconds.
        private static readonly float[] mantleClipLengths = { 0.6333333f, 0.8f, 0.8f, 1.0666667f };

        // Skill keys as InputBankTest buttons.
        private void ApplyKeyMap() {
            // A menu or a missing local user releases every mapped button.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            bool inMenu = user == null || user.isUIFocused;
            for (int i = 0; i < mappedButtons.Length; i++) {
                ref InputBankTest.ButtonState button = ref mappedButtons[i];
                button.PushState(!inMenu && Input.GetKey(mappedKeys[i].Value));
            }
            // The Q-bound melee and alt fire go to extra skill slots; ability 3 lands on
            // extraSkill2 rather than a stock skill slot. The copies carry the press claims kept
            // by KeepPressClaims.
            inputBank.skill2 = mappedButtons[0];
            // Index to slot: 0 to skill2, 1 to skill3, 3 to skill4, 4 to extraSkill1, 2 to
            // extraSkill2, 5 to extraSkill3; skill1 is not touched.
            inputBank.skill3 = mappedButtons[1];
            inputBank.skill4 = mappedButtons[3];
            // Without the extra slot component, alt fire, ability 3 and melee reach no slot
            // through this map.
            if (extraInputs == null) {
                extraInputs = GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            }
            if (extraInputs != null) {
                extraInputs.extraSkill1 = mappedButtons[4];
                extraInputs.extraSkill2 = mappedButtons[2];
                extraInputs.extraSkill3 = mappedButtons[5];
            }
        }

        // The skill system claims a must-press skill's press on the bank's button. The claim is
        // kept on the mapped button until its key is released, because the stock and extra-slot
        // inputs push their own keys over the bank's buttons every tick and would clear it while
        // the mapped key is still held: a held key fires its must-press skill once.
        private static void GenericCharacterMain_PerformInputs(On.EntityStates.GenericCharacterMain.orig_PerformInputs orig, EntityStates.GenericCharacterMain self) {
            // Runs after the stock inputs so the claims they made are visible.
            orig(self);
            if (KeyMapActive() && byObject.TryGetValue(self.outer.gameObject, out ShivDeadlockMovement move) && move.inputBank != null && move.IsLocalPlayer()) {
                move.KeepPressClaims();
            }
        }

        /// <summary>
        /// Same button-to-slot pairs as ApplyKeyMap; each mapped button picks up a claim made on
        /// its slot.
        /// </summary>
        private void KeepPressClaims() {
            KeepPressClaim(ref mappedButtons[0], inputBank.skill2);
            KeepPressClaim(ref mappedButtons[1], inputBank.skill3);
            KeepPressClaim(ref mappedButtons[3], inputBank.skill4);
            if (extraInputs != null) {
                KeepPressClaim(ref mappedButtons[4], extraInputs.extraSkill1);
                KeepPressClaim(ref mappedButtons[2], extraInputs.extraSkill2);
                KeepPressClaim(ref mappedButtons[5], extraInputs.extraSkill3);
            }
        }

        // Only a held key keeps a claim (a bank button another component replaced, such as the
        // Killing Blow aim's, can carry one of its own).
        private static void KeepPressClaim(ref InputBankTest.ButtonState mapped, InputBankTest.ButtonState bank) {
            // Example: key held, the skill claims the press on skill2 and mapped[0] takes the
            // claim, so next tick's copy into skill2 still carries it; a released key takes no new
            // claim.
            mapped.hasPressBeenClaimed |= mapped.down && bank.hasPressBeenClaimed;
        }

        // Whether the mapped melee key is held; known is false when the key map doesn't apply.
        public static bool MeleeKeyDown(GameObject body, out bool known) {
            // Known only for the local player with the keyboard map active; otherwise it returns
            // false with known false.
            known = KeyMapActive() && body != null && byObject.TryGetValue(body, out ShivDeadlockMovement move) && move.IsLocalPlayer();
            if (!known) {
                return false;
            }
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Reads the melee key (mappedKeys[5]) straight from the keyboard; false while UI has
            // focus.
            return user != null && !user.isUIFocused && Input.GetKey(mappedKeys[5].Value);
        }
    }
}
