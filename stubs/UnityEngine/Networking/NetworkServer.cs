// Stand-in for the engine's networking (UnityEngine.Networking, UNet): plain replacement so ShivMod runs here.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace UnityEngine.Networking
{
    public partial class NetworkConnection
    {
        public int connectionId;
        public int hostId = -1;
        public bool isReady = true;
        public bool isConnected = true;
        public string address = "localhost";
        public override string ToString() => "connection(" + connectionId + ", " + address + ")";
    }

    // The host: server and local client both active, one connection (the host's own client).
    public static partial class NetworkServer
    {
        static NetworkServer() { StubEngine.OnReset += () => active = true; }

        public static bool active { get; set; } = true;
        public static bool localClientActive => active && NetworkClient.active;
        public static readonly NetworkConnection localConnection = new NetworkConnection { connectionId = 0 };
        public static ReadOnlyCollection<NetworkConnection> connections { get; } =
            new ReadOnlyCollection<NetworkConnection>(new List<NetworkConnection> { localConnection });

        // Gives the object's NetworkIdentity (added if missing) a registered netId and runs its start callbacks.
        public static void Spawn(GameObject obj)
        {
            if (obj == null) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) identity = obj.AddComponent<NetworkIdentity>();
            identity.StubEnsureId();
            identity.StubStart();
        }

        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn)
        {
            Spawn(obj);
            var identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            return identity != null && identity.AssignClientAuthority(conn);
        }

        public static void Destroy(GameObject obj) { if (obj != null) Object.Destroy(obj); }
        public static void UnSpawn(GameObject obj) { }
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.StubFind(netId);
    }

    public partial class NetworkClient
    {
        static NetworkClient() { StubEngine.OnReset += () => active = true; }

        public static bool active { get; set; } = true;
        public NetworkConnection connection => NetworkServer.localConnection;
    }

    public static partial class ClientScene
    {
        public static NetworkConnection readyConnection => NetworkServer.localConnection;
        public static bool ready => NetworkClient.active;
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkIdentity.StubFind(netId);
    }
}
