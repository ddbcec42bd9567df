// Stand-in for the engine's networking (UnityEngine.Networking, UNet): plain replacement so ShivMod runs here.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    // One host: the server and the local client are the same process, so every identity is both
    // server-side and client-side and the host holds authority over it.
    public partial class NetworkIdentity : MonoBehaviour
    {
        static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        static uint nextId = 1;

        static NetworkIdentity() { StubEngine.OnReset += StubClear; }

        public static void StubClear() { registry.Clear(); nextId = 1; }

        uint m_NetId;
        bool m_Spawned;

        public bool localPlayerAuthority;
        public bool StubIsLocalPlayer;
        public NetworkConnection clientAuthorityOwner { get; private set; }

        // The id is handed out on Awake, on spawn, or on the first read, whichever comes first; a copy
        // made by Instantiate carries its original's number, so a number this identity does not own is replaced.
        public NetworkInstanceId netId
        {
            get { StubEnsureId(); return new NetworkInstanceId(m_NetId); }
        }

        // An object given to another connection is that client's, not the host's.
        public bool hasAuthority => clientAuthorityOwner != null ? clientAuthorityOwner == NetworkServer.localConnection : NetworkServer.active;

        public void StubEnsureId()
        {
            if (m_NetId != 0 && registry.TryGetValue(m_NetId, out var owner) && ReferenceEquals(owner, this)) return;
            m_NetId = nextId++;
            registry[m_NetId] = this;
        }

        void Awake() { StubEnsureId(); }

        void OnDestroy()
        {
            if (m_NetId != 0 && registry.TryGetValue(m_NetId, out var owner) && ReferenceEquals(owner, this))
                registry.Remove(m_NetId);
        }

        // Runs the start callbacks of this object's NetworkBehaviours once: server, then host client.
        public void StubStart()
        {
            if (m_Spawned) return;
            m_Spawned = true;
            foreach (var behaviour in GetComponents<NetworkBehaviour>()) behaviour.OnStartServer();
            foreach (var behaviour in GetComponents<NetworkBehaviour>())
            {
                behaviour.OnStartClient();
                if (behaviour.hasAuthority) behaviour.OnStartAuthority();
                if (StubIsLocalPlayer) behaviour.OnStartLocalPlayer();
            }
        }

        public static GameObject StubFind(NetworkInstanceId id)
        {
            if (id.IsEmpty() || !registry.TryGetValue(id.Value, out var identity)) return null;
            if (identity == null) { registry.Remove(id.Value); return null; }
            return identity.gameObject;
        }
    }
}
