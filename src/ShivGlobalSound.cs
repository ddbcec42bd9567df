/*
 * Plays a Wwise sound event for every player by its numeric id. The server posts the event on its
 * own local listener and then broadcasts the id in a network message, and each client posts it on
 * its own listener when the message arrives. Init must run before PlayServer so the message type
 * is registered, and an id of 0 is treated as no sound. The listener is taken from the first local
 * user's scene camera, or from any listener found in the scene.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivGlobalSound
    {
        private sealed class GlobalSoundMessage : INetMessage, ISerializableObject
        {
            private uint akId;

            public GlobalSoundMessage() { }
            public GlobalSoundMessage(uint akId) { this.akId = akId; }
            public void Serialize(NetworkWriter writer) { writer.Write(akId); }
            public void Deserialize(NetworkReader reader) { akId = reader.ReadUInt32(); }
            /// <summary>
            /// Runs on the receiving side after Deserialize has filled akId.
            /// </summary>
            public void OnReceived()
            {
                // The server already played the sound in PlayServer, so returning here keeps a
                // host that receives its own broadcast from hearing it twice.
                if (NetworkServer.active)
                    return;
                PlayLocal(akId);
            }
        }

        private static bool registered;
        private static int reports;

        public static void Init()
        {
            // Repeated Init calls register the message type only once.
            if (registered)
                return;
            registered = true;
            NetworkingAPI.RegisterMessageType<GlobalSoundMessage>();
        }

        public static void PlayServer(uint akId)
        {
            // Only the server may broadcast, and a zero id posts nothing anywhere.
            if (!NetworkServer.active || akId == 0)
                return;
            PlayLocal(akId);
            new GlobalSoundMessage(akId).Send(NetworkDestination.Clients);
        }

        public static void PlayHere(uint akId)
        {
            if (akId != 0)
                PlayLocal(akId);
        }

        private static void PlayLocal(uint akId)
        {
            GameObject listener = LocalListener();
            if (listener == null)
                return;
            uint playing = AkSoundEngine.PostEvent(akId, listener);
            // reports is post-incremented, so only the first six posts (counts 0 to 5) are logged.
            if (reports++ < 6)
                ShivDebug.Log("[Shiv Global Sound] Posted akId=" + akId + " on " + listener.name + "; playing=" + playing);
        }

        private static GameObject LocalListener()
        {
            var user = RoR2.LocalUserManager.GetFirstLocalUser();
            var camera = user?.cameraRigController;
            // The scene camera's listener is preferred; when there is no local user, camera or
            // child listener, the fallback searches the whole scene.
            AkAudioListener listener = camera != null && camera.sceneCam != null ? camera.sceneCam.GetComponentInChildren<AkAudioListener>() : null;
            if (listener == null)
                listener = UnityEngine.Object.FindObjectOfType<AkAudioListener>();
            return listener != null ? listener.gameObject : null;
        }
    }
}
