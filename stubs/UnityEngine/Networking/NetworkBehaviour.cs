// Stand-in for the engine's networking (UnityEngine.Networking, UNet): plain replacement so ShivMod runs here.
namespace UnityEngine.Networking
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity m_Identity;
        uint m_DirtyBits;

        // Every NetworkBehaviour sits next to a NetworkIdentity (UNet requires one); one is added if missing.
        public NetworkIdentity netIdentity
        {
            get
            {
                if (m_Identity == null || m_Identity.gameObject != gameObject)
                {
                    m_Identity = GetComponent<NetworkIdentity>();
                    if (m_Identity == null) m_Identity = gameObject.AddComponent<NetworkIdentity>();
                }
                return m_Identity;
            }
        }

        public NetworkInstanceId netId => netIdentity.netId;
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool hasAuthority => netIdentity.hasAuthority;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public bool localPlayerAuthority => netIdentity.localPlayerAuthority;
        public short playerControllerId => netIdentity.playerControllerId;
        public NetworkConnection connectionToClient => netIdentity.connectionToClient;
        public NetworkConnection connectionToServer => netIdentity.connectionToServer;

        public uint syncVarDirtyBits => m_DirtyBits;
        public void SetDirtyBit(uint dirtyBit) { m_DirtyBits |= dirtyBit; }
        public void ClearAllDirtyBits() { m_DirtyBits = 0; }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) { return false; }
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnNetworkDestroy() { }
        public virtual int GetNetworkChannel() { return 0; }
        public virtual float GetNetworkSendInterval() { return 0.1f; }
    }
}
