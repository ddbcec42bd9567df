// Stand-in for the engine's networking (UnityEngine.Networking, UNet): plain replacement so ShivMod runs here.
using System;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;

        public NetworkInstanceId(uint value) { m_Value = value; }

        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;

        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }
}
