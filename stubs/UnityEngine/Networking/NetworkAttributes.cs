// Stand-in for the engine's networking (UnityEngine.Networking, UNet): attributes only; on the single host a Cmd/Rpc method just runs locally.
using System;

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Method)] public partial class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public partial class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public partial class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public partial class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public partial class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public partial class ClientRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public partial class TargetRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Field)] public partial class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Class)] public partial class NetworkSettingsAttribute : Attribute { public int channel; public float sendInterval = 0.1f; }
}
