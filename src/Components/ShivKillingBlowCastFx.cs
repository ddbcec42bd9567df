/*
 * Plays the cast effect at a leap's departure point. Settings JSON from a TextAsset gives a
 * light's lifetime, peak intensity, height and alpha curve. After each enable, the first Update
 * calls Begin, which moves the child particle systems onto the ground below, restarts them and
 * raises the light. Every Update then samples the light by its age, and OnDisable stops and clears
 * the particles so the next enable plays the effect again.
 */
using System;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
[Serializable]
public sealed class ShivKillingBlowCastSettings
{
	public int version = 1;
	public float lightLifetime = 0.4f;
	public float lightIntensity = 4f;
	public float lightHeight = 1.27f;
	public ShivKillingBlowImpactSettings.Curve lightAlpha;

	public static ShivKillingBlowCastSettings Parse(string json)
	{
		var settings = new ShivKillingBlowCastSettings();
		JsonUtility.FromJsonOverwrite(json, settings);
		// Fields absent from the JSON keep their defaults; the version must be 1, the curve
		// present and the lifetime positive, or this throws.
		if (settings.version != 1 || settings.lightAlpha == null || settings.lightLifetime <= 0f) throw new InvalidOperationException("Cast settings are missing or invalid.");
		settings.lightAlpha.Build();
		return settings;
	}
}
public sealed class ShivKillingBlowCastRuntime : MonoBehaviour
{
	public TextAsset settingsAsset;
	public int groundMask;

	private Light castLight;
	private AnimationCurve lightAlpha;
	private float lightLifetime, lightIntensity, startedAt;
	private bool playing;
	private ParticleSystem[] rings;
	/// <summary>
	/// Shared by all instances, so only the first six Begin calls in the process are logged.
	/// </summary>
	private static int reports;

	private void OnEnable() { playing = false; }
	private void Update()
	{
		if (!playing) Begin();
		Sample(Time.time - startedAt);
	}
	public void Begin()
	{
		var settings = ShivKillingBlowCastSettings.Parse(settingsAsset.text);
		castLight = transform.Find("Native cast red light").GetComponent<Light>();
		lightAlpha = settings.lightAlpha.Build();
		lightLifetime = settings.lightLifetime;
		lightIntensity = settings.lightIntensity;
		rings = GetComponentsInChildren<ParticleSystem>(true);

		// The ray starts 0.35 above the position and runs 1.6 down, so it finds ground up to 1.25
		// below.
		bool hitGround = Physics.Raycast(transform.position + Vector3.up * 0.35f, Vector3.down, out RaycastHit hit, 1.6f, groundMask, QueryTriggerInteraction.Ignore);
		Vector3 normal = hitGround ? hit.normal : Vector3.up;
		Vector3 origin = (hitGround ? hit.point : transform.position) + normal * 0.06f;
		// Rings are placed with identity rotation, whatever the ground normal.
		foreach (var ring in rings) { ring.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); ring.transform.SetPositionAndRotation(origin, Quaternion.identity); ring.Play(false); }
		castLight.transform.position = origin + Vector3.up * settings.lightHeight;
		startedAt = Time.time; playing = true; Sample(0f);
		if (reports < 6)
		{
			reports++;
			ShivDebug.Log("[ShivKillingBlow Cast] departure=" + transform.position.ToString("F3") + "; ringAnchor=" + origin.ToString("F3") + "; ground=" + hitGround + "; ringLife=0.50; lightLife=" + lightLifetime.ToString("F2"));
		}
	}
	public void Sample(float age)
	{
		castLight.enabled = age < lightLifetime;
		// With a lifetime of 0.4, age 0.2 samples the curve at 0.5 and scales the intensity of 4
		// by that value; negative curve values become 0.
		castLight.intensity = lightIntensity * Mathf.Max(0f, lightAlpha.Evaluate(Mathf.Clamp01(age / lightLifetime)));
	}
	private void OnDisable()
	{
		playing = false;
		if (rings != null) foreach (var ring in rings) if (ring != null) ring.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
	}
}
}
