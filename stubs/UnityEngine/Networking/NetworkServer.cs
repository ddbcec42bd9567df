// Stand-in for the engine's networking (UnityEngine.Networking, UNet): plain replacement so ShivMod runs here.
namespace UnityEngine.Networking
{
    public partial class NetworkConnection
    {
        public int connectionId;
        public string address = "localhost";
        public override string ToString() => "connection(" + connectionId + ", " + address + ")";
    }

    // The host: server and local client both active, one connection (the host's own client).
    public static partial class NetworkServer
    {
        static NetworkServer() { StubEngine.OnReset += () => active = true; }

        public static bool active { get; set; } = true;
        public static readonly NetworkConnection localConnection = new NetworkConnection { connectionId = 0 };

        // Gives the object's NetworkIdentity (added if missing) a registered netId and runs its start callbacks.
        public static void Spawn(GameObject obj)
        {
            if (obj == null) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) identity = obj.AddComponent<NetworkIdentity>();
            identity.StubEnsureId();
            identity.StubStart();
        }

        public static void Destroy(GameObject obj) { if (obj != null) Object.Destroy(obj); }
    }

    public partial class NetworkClient
    {
        static NetworkClient() { StubEngine.OnReset += () => active = true; }

        public static bool active { get; set; } = true;
    }
}
