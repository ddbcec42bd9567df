// Stand-in for the engine (UnityEngine): animators keep parameters and the current state per layer; clips are named lengths.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public partial class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        // Poses the object at the given time; the stand-in has no curves, so nothing visible changes.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] clips = new AnimationClip[0];
        public virtual AnimationClip[] animationClips => (AnimationClip[])clips.Clone();
    }

    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public AnimationClip this[AnimationClip original]
        {
            get => original != null && overrides.TryGetValue(original, out var c) ? c : original;
            set { if (original != null) overrides[original] = value; }
        }
        public override AnimationClip[] animationClips =>
            runtimeAnimatorController == null ? new AnimationClip[0] : System.Array.ConvertAll(runtimeAnimatorController.animationClips, c => this[c]);
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public float defaultFloat { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == shortNameHash || h == fullPathHash; }
    }

    public partial class Animator : Behaviour
    {
        // Stand-in data a prefab sets: layer names in order, and seconds per state name (1 s when not listed).
        public List<string> layerNames = new List<string> { "Base Layer" };
        public Dictionary<string, float> stateLengths = new Dictionary<string, float>();
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        sealed class Layer { public string state = "Empty", next; public float time, nextTime, fade, fadeTime, weight; }
        sealed class Live
        {
            public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
            public readonly Dictionary<int, int> ints = new Dictionary<int, int>();
            public readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
            public readonly List<Layer> layers = new List<Layer>();
            public float lastSync = float.NaN;
        }
        // Run-time state lives beside the component, so a copy made by Instantiate starts fresh.
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Animator, Live> lives = new System.Runtime.CompilerServices.ConditionalWeakTable<Animator, Live>();

        Live L
        {
            get
            {
                var l = lives.GetValue(this, _ => new Live());
                while (l.layers.Count < layerNames.Count) l.layers.Add(new Layer { weight = l.layers.Count == 0 ? 1f : 0f });
                float now = Time.time;
                if (float.IsNaN(l.lastSync)) l.lastSync = now;
                else if (now > l.lastSync) { float dt = now - l.lastSync; l.lastSync = now; if (isActiveAndEnabled) Advance(l, dt * speed); }
                return l;
            }
        }

        static void Advance(Live l, float dt)
        {
            foreach (var layer in l.layers)
            {
                layer.time += dt;
                if (layer.next == null) continue;
                layer.nextTime += dt; layer.fadeTime += dt;
                if (layer.fadeTime >= layer.fade) { layer.state = layer.next; layer.time = layer.nextTime; layer.next = null; }
            }
        }

        // Advances the animation by deltaTime seconds (scaled by speed).
        public void Update(float deltaTime) => Advance(L, deltaTime * speed);

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        public int GetLayerIndex(string layerName) => layerNames.IndexOf(layerName);
        public void SetLayerWeight(int layerIndex, float weight) { if (layerIndex >= 0 && layerIndex < layerNames.Count) L.layers[layerIndex].weight = weight; }

        AnimatorControllerParameter Param(int hash) { foreach (var p in parameters) if (p != null && p.nameHash == hash) return p; return null; }
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        /// <summary>
        /// Any id is stored, whether or not a parameter has that hash, and nothing is logged; Unity
        /// warns about an unknown parameter and keeps nothing. SetInteger and SetBool behave the
        /// same way.
        /// </summary>
        public void SetFloat(int id, float value) => L.floats[id] = value;
        public float GetFloat(int id) => L.floats.TryGetValue(id, out var v) ? v : Param(id)?.defaultFloat ?? 0f;
        public void SetInteger(int id, int value) => L.ints[id] = value;
        public void SetBool(int id, bool value) => L.bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => L.bools.TryGetValue(id, out var v) ? v : Param(id)?.defaultBool ?? false;
        /// <summary>
        /// The trigger is only a bool that stays true until SetBool clears it; in Unity a trigger
        /// is reset when a transition consumes it.
        /// </summary>
        public void SetTrigger(int id) => SetBool(id, true);

        float Length(string state) => state != null && stateLengths.TryGetValue(state, out var s) && s > 0f ? s : 1f;
        // An unknown layer answers a blank one (the engine only warns).
        Layer At(int layer) { var l = L; layer = layer < 0 ? 0 : layer; return layer < l.layers.Count ? l.layers[layer] : new Layer { state = null }; }

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) =>
            PlayInFixedTime(stateName, layer, normalizedTime * Length(stateName));
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = 0f)
        {
            var at = At(layer);
            // The new state shows at once in GetCurrentAnimatorStateInfo, and layer -1 means layer
            // 0; Unity applies Play at the animator's next update and, for -1, looks for the state
            // on any layer.
            at.state = stateName; at.time = fixedTime; at.next = null;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            if (fixedTransitionDuration <= 0f) { PlayInFixedTime(stateName, layer, fixedTimeOffset); return; }
            var at = At(layer);
            at.next = stateName; at.nextTime = fixedTimeOffset; at.fade = fixedTransitionDuration; at.fadeTime = 0f;
        }

        AnimatorStateInfo Info(int layer, string state, float time) => state == null ? default(AnimatorStateInfo) : new AnimatorStateInfo
        {
            shortNameHash = StringToHash(state),
            fullPathHash = StringToHash(layerNames[layer < 0 ? 0 : layer] + "." + state),
            length = Length(state),
            normalizedTime = time / Length(state),
        };
        public bool IsInTransition(int layerIndex) => At(layerIndex).next != null;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var at = At(layerIndex); return Info(layerIndex, at.state, at.time); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { var at = At(layerIndex); return Info(layerIndex, at.next, at.nextTime); }
    }
}
