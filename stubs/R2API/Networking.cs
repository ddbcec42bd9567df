// Stand-in for the helper library R2API (networking module): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API.Networking.Interfaces
{
    public partial interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public partial interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static partial class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
            => NetworkingAPI.StubDeliver(message, destination, null);

        public static void Send(this INetMessage message, NetworkConnection target)
            => NetworkingAPI.StubDeliver(message, 0, target);
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    // One record per message sent: what, where to, its bytes, and whether the host delivered it.
    public partial class StubSentMessage
    {
        public Type type;
        public NetworkDestination destination;
        public NetworkConnection target;
        public byte[] bytes;
        public bool delivered;
        public INetMessage received;
    }

    // The host's delivery rule: the message is written to bytes, a fresh instance is read back from
    // them, and its OnReceived runs when the destination includes a role the host plays (the host is
    // the server and a client), or when sent to the host's own connection.
    public static partial class NetworkingAPI
    {
        static readonly HashSet<Type> registered = new HashSet<Type>();
        public static readonly List<StubSentMessage> StubSent = new List<StubSentMessage>();

        static NetworkingAPI() { StubEngine.OnReset += () => StubSent.Clear(); }

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            return registered.Add(typeof(TMessage));
        }

        public static void StubDeliver(INetMessage message, NetworkDestination destination, NetworkConnection target)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            var type = message.GetType();
            if (!registered.Contains(type))
                throw new InvalidOperationException("The message type " + type.FullName + " is not registered with NetworkingAPI.RegisterMessageType");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var record = new StubSentMessage { type = type, destination = destination, target = target, bytes = writer.ToArray() };
            StubSent.Add(record);

            bool toHost = target != null
                ? target == NetworkServer.localConnection
                : ((destination & NetworkDestination.Server) != 0 && NetworkServer.active)
                  || ((destination & NetworkDestination.Clients) != 0 && NetworkClient.active);
            if (!toHost) return;
            var received = (INetMessage)Activator.CreateInstance(type, true);
            received.Deserialize(new NetworkReader(record.bytes));
            record.delivered = true;
            record.received = received;
            received.OnReceived();
        }
    }
}
