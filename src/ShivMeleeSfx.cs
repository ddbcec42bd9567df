/*
 * Loads an embedded manifest of melee sound events and checks each entry's id against
 * ShivVoiceEventId.FromName. It then sorts the numbered variants into swing, charged swing, impact
 * and heavy impact sets and registers the embedded sound bank through R2API. Init must finish
 * before anything plays: the play methods pick a random id from the chosen set. A failed Init
 * leaves every set empty and hold zero, so nothing is posted. PlayHold starts the hold event and
 * StopHold fades it out.
 */
namespace ShivMod.Survivors.Shiv;

using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Melee swing, impact and hold sounds for Shiv.
/// </summary>
public static class ShivMeleeSfx
{
    public const float Unit = 0.0254f;

    private static uint[] swing = System.Array.Empty<uint>();
    private static uint[] swingCharged = System.Array.Empty<uint>();
    private static uint[] impact = System.Array.Empty<uint>();
    private static uint[] impactHeavy = System.Array.Empty<uint>();
    private static uint hold;
    private static readonly System.Random random = new System.Random();

    [System.Serializable] private sealed class Clip
    { public string name; public string eventName; public uint eventId; }

    [System.Serializable] private sealed class Manifest
    { public Clip[] clips; }

    public static void Init()
    {
        // A nonzero hold means an earlier call finished, so the bank is not registered twice.
        // After a failure hold is zero again, and a later call retries.
        if (hold != 0) return;
        try
        {
            var asm = typeof(ShivMeleeSfx).Assembly;
            var names = asm.GetManifestResourceNames();
            Manifest manifest;
            // Single throws when no resource, or more than one, ends with the name, and the catch
            // below handles it.
            using (var reader = new StreamReader(asm.GetManifestResourceStream(
                names.Single(n => n.EndsWith("ShivMeleeSfxManifest.json")))))
                manifest = JsonUtility.FromJson<Manifest>(reader.ReadToEnd());

            // A clip joins a set only when its name continues with an underscore and a digit.
            // Play_Shiv_Melee_Swing_1 joins the swing set, but Play_Shiv_Melee_SwingCharged_1 does
            // not, because the character after the prefix is C rather than an underscore.
            uint[] Pick(string prefix) => manifest.clips
                .Where(c => c.eventName.StartsWith(prefix + "_") &&
                            char.IsDigit(c.eventName[prefix.Length + 1]))
                .Select(c => c.eventId).ToArray();

            foreach (var c in manifest.clips)
                if (c.eventId != ShivVoiceEventId.FromName(c.eventName))
                    throw new InvalidDataException("Melee event id mismatch " + c.eventName);

            swing = Pick("Play_Shiv_Melee_Swing");
            swingCharged = Pick("Play_Shiv_Melee_SwingCharged");
            impact = Pick("Play_Shiv_Melee_Impact");
            impactHeavy = Pick("Play_Shiv_Melee_ImpactHeavy");
            // Hold's id is computed from its name, not read from the manifest. It is set before
            // the count check, and the catch clears it again if that check throws.
            hold = ShivVoiceEventId.FromName("Play_Shiv_Melee_Hold");
            if (swing.Length != 5 || swingCharged.Length != 5 ||
                impact.Length != 6 || impactHeavy.Length != 4)
                throw new InvalidDataException("Melee clip set incomplete.");

            using (var bank = asm.GetManifestResourceStream(
                names.Single(n => n.EndsWith("ShivMeleeSfx.bnk"))))
            using (var mem = new MemoryStream())
            {
                bank.CopyTo(mem);
                R2API.SoundAPI.SoundBanks.Add(mem.ToArray());
            }
            ShivDebug.Log("[Shiv Melee Sfx] Registered " + manifest.clips.Length + " events.");
        }
        catch (Exception e)
        {
            Debug.LogError("[Shiv Melee Sfx] Setup failed: " + e);
            // Every set is emptied with hold, so no melee sound plays after a failed setup.
            hold = 0;
            swing = swingCharged = impact = impactHeavy = System.Array.Empty<uint>();
        }
    }

    private static void Post(uint[] set, GameObject source)
    {
        if (set.Length == 0 || source == null) return;
        // random.Next(set.Length) yields 0 to Length-1, so with the six impact ids any index from
        // 0 through 5 can be chosen.
        AkSoundEngine.PostEvent(set[random.Next(set.Length)], source);
    }

    public static void PlaySwing(GameObject source, bool heavy) =>
        Post(heavy ? swingCharged : swing, source);

    public static void PlayImpact(GameObject source, bool heavy) =>
        Post(heavy ? impactHeavy : impact, source);

    public static void PlayHold(GameObject source)
    {
        if (hold != 0 && source != null) AkSoundEngine.PostEvent(hold, source);
    }

    public static void StopHold(GameObject source)
    {
        if (hold != 0 && source != null)
            AkSoundEngine.ExecuteActionOnEvent(hold,
                AkActionOnEventType.AkActionOnEventType_Stop, source, 150,
                AkCurveInterpolation.AkCurveInterpolation_Linear);
    }
}
