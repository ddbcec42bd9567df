// Stand-in for the Wwise audio engine (AkSoundEngine): records posted events and stops so the host can read them.
using System.Collections.Generic;
using UnityEngine;

public enum AKRESULT { AK_Success = 1 }
public enum AkActionOnEventType { AkActionOnEventType_Stop = 0 }
public enum AkCurveInterpolation { AkCurveInterpolation_Linear = 4 }

// One posted event or one stop: the host reads these from AkSoundEngine.StubPosted / StubStopped.
public partial class AkStubSound
{
    public uint playingId;
    public uint eventId;
    public string eventName;
    public GameObject gameObject;
    public string action;
    public int fadeMs;
    public float time;
    public override string ToString() => (eventName ?? eventId.ToString()) + " on " + (gameObject != null ? gameObject.name : "null") + (action != null ? " (" + action + ")" : "");
}

public static partial class AkSoundEngine
{
    public static readonly List<AkStubSound> StubPosted = new List<AkStubSound>();
    public static readonly List<AkStubSound> StubStopped = new List<AkStubSound>();
    public static readonly List<AkStubSound> StubPlaying = new List<AkStubSound>();
    public static readonly Dictionary<string, float> StubRTPC = new Dictionary<string, float>();
    static uint nextPlayingId = 1;

    static AkSoundEngine() { StubEngine.OnReset += StubClear; }

    public static void StubClear()
    {
        StubPosted.Clear(); StubStopped.Clear(); StubPlaying.Clear(); StubRTPC.Clear();
    }

    /// <summary>
    /// Nothing is played; each post is only recorded and always gets a new nonzero playing id,
    /// while Wwise returns 0 when it can't post an event.
    /// </summary>
    static uint Post(uint eventId, string eventName, GameObject gameObject)
    {
        var s = new AkStubSound { playingId = nextPlayingId++, eventId = eventId, eventName = eventName, gameObject = gameObject, time = Time.time };
        StubPosted.Add(s);
        // An entry leaves StubPlaying only through a stop call, because no sound ever ends by
        // itself here as it does in Wwise.
        StubPlaying.Add(s);
        return s.playingId;
    }

    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID) => Post(in_eventID, null, in_gameObjectID);
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => Post(0, in_pszEventName, in_gameObjectID);

    static void Stop(System.Predicate<AkStubSound> match, string action, int fadeMs)
    {
        foreach (var s in StubPlaying.FindAll(match))
        {
            StubPlaying.Remove(s);
            StubStopped.Add(new AkStubSound { playingId = s.playingId, eventId = s.eventId, eventName = s.eventName, gameObject = s.gameObject, action = action, fadeMs = fadeMs, time = Time.time });
        }
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve) =>
        Stop(s => s.playingId == in_playingID, "StopPlayingID", in_uTransitionDuration);

    public static AKRESULT ExecuteActionOnEvent(uint in_eventID, AkActionOnEventType in_ActionType, GameObject in_gameObjectID, int in_uTransitionDuration, AkCurveInterpolation in_eFadeCurve)
    {
        if (in_ActionType == AkActionOnEventType.AkActionOnEventType_Stop)
            Stop(s => s.eventId == in_eventID && (in_gameObjectID == null || s.gameObject == in_gameObjectID), "Stop", in_uTransitionDuration);
        else
            StubStopped.Add(new AkStubSound { eventId = in_eventID, gameObject = in_gameObjectID, action = in_ActionType.ToString(), fadeMs = in_uTransitionDuration, time = Time.time });
        return AKRESULT.AK_Success;
    }
}

// Wwise listener component: marks the object that hears global sounds.
public partial class AkAudioListener : MonoBehaviour { }
