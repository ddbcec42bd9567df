// Stand-in for the engine's networking (UnityEngine.Networking, UNet): plain replacement so ShivMod runs here.
namespace UnityEngine.Networking
{
    public partial class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity m_Identity;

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
        public bool hasAuthority => netIdentity.hasAuthority;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public bool localPlayerAuthority => netIdentity.localPlayerAuthority;
        public short playerControllerId => netIdentity.playerControllerId;
        public NetworkConnection connectionToClient => netIdentity.connectionToClient;
        public NetworkConnection connectionToServer => netIdentity.connectionToServer;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) { return false; }
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStartLocalPlayer() { }
    }
}
