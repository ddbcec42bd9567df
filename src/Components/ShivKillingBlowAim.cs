/*
 * Turns the special skill key into hold to aim and release to leap while the preview setting is
 * on. Process receives the input bank each tick, tracks holding and firing, and replaces
 * bank.skill4 with its own button. The skill therefore sees a press only during a short firing
 * window after the key is released. LateUpdate draws a ShivKbAimArc from the body to the lock
 * target's point, or straight ahead to the first world hit. OnLeapStarted ends the firing window
 * early.
 */
using RoR2;
using RoR2.Skills;
using ShivMod.Modules.Config;
using ShivMod.Survivors.Shiv.SkillStates;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
public class ShivKillingBlowAim : MonoBehaviour
{
	public static BepInEx.Configuration.ConfigEntry<bool> aimPreview;
	public static BepInEx.Configuration.ConfigEntry<float> lockConeDegrees;
	private CharacterBody body;
	private InputBankTest.ButtonState button = new InputBankTest.ButtonState();
	/// <summary>
	/// holding means the key is down with stock available; firing means the synthetic press is
	/// active.
	/// </summary>
	private bool holding, firing;
	private float fireStart;
	private int stockAtRelease;
	/// <summary>
	/// The longest time, in fixed time, that the synthetic press stays down after release.
	/// </summary>
	private const float releaseHold = 0.2f;
	private ShivKbAimArc arc;
	private Vector3 arcFrom, arcTo;
	private bool arcVisible;

	public static void Init()
	{
		if (aimPreview != null) return;
		aimPreview = MyConfig.Bind(
			"Shiv Key Map", "Killing Blow aim preview", true,
			"Hold the Killing Blow key to show Deadlock's leap path; the leap starts when the key is released. Off: press to leap.");
		lockConeDegrees = MyConfig.Bind(
			"Shiv Key Map", "Killing Blow lock-on cone", 20f,
			"Degrees around the crosshair in which Killing Blow locks onto an enemy and homes onto it (Deadlock 20; killable enemies first). 0: free leap.");
	}

	private void Awake()
	{
		body = GetComponent<CharacterBody>();
	}

	public void Process(InputBankTest bank)
	{
		// Returning before skill4 is replaced leaves the player's own input unchanged.
		if (aimPreview == null || !aimPreview.Value || bank == null || body == null || body.skillLocator == null)
		{
			holding = firing = false;
			arcVisible = false;
			return;
		}
		GenericSkill special = body.skillLocator.special;
		bool ready = special != null && special.stock > 0;
		bool pressed = bank.skill4.down;

		if (firing)
		{
			// Firing ends once a charge is spent, once 0.2 s have passed, or when the special
			// skill is missing.
			if (special == null || special.stock < stockAtRelease || Time.fixedTime - fireStart >= releaseHold)
				firing = false;
		}
		else if (holding && !pressed)
		{
			holding = false;
			// Releasing with no stock only clears holding.
			if (ready)
			{
				firing = true;
				fireStart = Time.fixedTime;
				stockAtRelease = special.stock;
			}
		}
		else if (pressed && ready)
		{
			holding = true;
		}
		else if (!pressed)
		{
			holding = false;
		}

		// Pushed every tick so the button's down and pressed edges follow firing.
		button.PushState(firing);
		bank.skill4 = button;
		arcVisible = holding && ready;
	}

	public void OnLeapStarted()
	{
		// Called when the leap begins, so the held synthetic press cannot start another leap.
		if (!firing) return;
		firing = false;
		button.PushState(false);
	}

	private void UpdatePath(InputBankTest bank)
	{
		Ray aim = bank.GetAimRay();
		Vector3 origin = body.corePosition;
		Vector3 dir = aim.direction.sqrMagnitude > 0.001f ? aim.direction.normalized : body.transform.forward;
		// Aiming within the lock cone locks onto a target (killable ones first); the path then
		// shows the line to the enemy's lock point. Otherwise the path runs straight ahead.
		HurtBox lockTarget = KillingBlow.FindLockTarget(body, aim.origin, dir);
		if (lockTarget != null)
		{
			arcFrom = origin;
			arcTo = KillingBlow.LockPoint(lockTarget);
			return;
		}
		float length = KillingBlow.maxTravelDistance;
		// A 0.3-radius sphere cast against world geometry shortens the path to the first hit.
		if (Physics.SphereCast(origin, 0.3f, dir, out RaycastHit hit, length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
			length = hit.distance;
		arcFrom = origin;
		arcTo = origin + dir * length;
	}

	private void LateUpdate()
	{
		if (!arcVisible)
		{
			if (arc != null) arc.Hide();
			return;
		}
		if (body.inputBank == null) return;
		UpdatePath(body.inputBank);
		// The arc is created on the first frame it has to be shown.
		if (arc == null) arc = new ShivKbAimArc();
		arc.Show(arcFrom, arcTo);
	}

	private void OnDisable()
	{
		holding = firing = arcVisible = false;
		if (arc != null) arc.Hide();
	}

	private void OnDestroy()
	{
		if (arc != null) arc.Destroy();
	}
}
}
