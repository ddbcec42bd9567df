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
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStartLocalPlayer() { }
    }
}
