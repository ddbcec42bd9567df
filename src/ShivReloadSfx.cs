/*
 * Loads an embedded manifest of reload sound events, checks each id against
 * ShivVoiceEventId.FromName, splits them into start, mid and end sets of three, and registers the
 * embedded bank through R2API. The ready flag is set only after the bank is added. A failed Init
 * therefore leaves the play methods returning 0, and a later Init retries. Each play method posts
 * one random id from its set and returns the playing id, which callers hand back to Stop.
 */
namespace ShivMod.Survivors.Shiv;

using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reload sounds for Shiv: start, mid and end sets.
/// </summary>
public static class ShivReloadSfx
{
    [Serializable] private sealed class Clip
    { public string name; public string eventName; public uint eventId; }
    [Serializable] private sealed class Manifest
    { public Clip[] clips; }

    private static bool ready;
    private static uint[] start = Array.Empty<uint>();
    private static uint[] mid = Array.Empty<uint>();
    private static uint[] end = Array.Empty<uint>();
    private static readonly System.Random random = new System.Random();

    public static void Init()
    {
        if (ready) return;
        try
        {
            var asm = typeof(ShivReloadSfx).Assembly;
            var names = asm.GetManifestResourceNames();
            Manifest manifest;
            using (var reader = new StreamReader(asm.GetManifestResourceStream(
                names.Single(n => n.EndsWith("ShivReloadSfxManifest.json")))))
                manifest = JsonUtility.FromJson<Manifest>(reader.ReadToEnd());

            // Unlike the melee sets, any suffix after the underscore is accepted, so
            // Play_Shiv_Reload_Start_A and Play_Shiv_Reload_Start_1 both count.
            uint[] Pick(string prefix) => manifest.clips
                .Where(c => c.eventName.StartsWith(prefix + "_"))
                .Select(c => c.eventId).ToArray();

            foreach (var c in manifest.clips)
                if (c.eventId != ShivVoiceEventId.FromName(c.eventName))
                    throw new InvalidDataException("Reload event id mismatch " + c.eventName);

            start = Pick("Play_Shiv_Reload_Start");
            mid = Pick("Play_Shiv_Reload_Mid");
            end = Pick("Play_Shiv_Reload_End");
            if (start.Length != 3 || mid.Length != 3 || end.Length != 3)
                throw new InvalidDataException("Reload clip set incomplete.");

            using (var bank = asm.GetManifestResourceStream(
                names.Single(n => n.EndsWith("ShivReloadSfx.bnk"))))
            using (var mem = new MemoryStream())
            {
                bank.CopyTo(mem);
                R2API.SoundAPI.SoundBanks.Add(mem.ToArray());
            }
            ready = true;
            ShivDebug.Log("[Shiv Reload Sfx] Registered " + manifest.clips.Length + " events.");
        }
        catch (Exception e)
        {
            Debug.LogError("[Shiv Reload Sfx] Setup failed: " + e);
        }
    }

    private static uint Post(uint[] set, GameObject source)
    {
        // 0 is returned when nothing was posted, the same value Stop skips.
        if (!ready || set.Length == 0 || source == null) return 0;
        return AkSoundEngine.PostEvent(set[random.Next(set.Length)], source);
    }

    public static uint PlayStart(GameObject source) => Post(start, source);
    public static uint PlayMid(GameObject source) => Post(mid, source);
    public static uint PlayEnd(GameObject source) => Post(end, source);

    /// <summary>
    /// Fades each given playing id out over 100 milliseconds. Zeros from failed plays are ignored,
    /// so results of PlayStart, PlayMid and PlayEnd can be passed straight in.
    /// </summary>
    public static void Stop(params uint[] playing)
    {
        foreach (uint id in playing)
            if (id != 0)
                AkSoundEngine.StopPlayingID(id, 100,
                    AkCurveInterpolation.AkCurveInterpolation_Linear);
    }
}
