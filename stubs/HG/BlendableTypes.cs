// Stand-in for the host game's HG library (HG.BlendableTypes): plain value-with-weight types so ShivMod runs here.
using UnityEngine;

namespace HG.BlendableTypes
{
    // A value and the weight (alpha) with which it overrides; alpha 0 means "not set".
    public partial struct BlendableFloat
    {
        public float value;
        public float alpha;
        public static implicit operator BlendableFloat(float value) => new BlendableFloat { value = value, alpha = 1f };
        public override string ToString() => value + " (" + alpha + ")";
    }

    public partial struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;
        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3 { value = value, alpha = 1f };
        public override string ToString() => value + " (" + alpha + ")";
    }

    public partial struct BlendableBool
    {
        public bool value;
        public float alpha;
        public static implicit operator BlendableBool(bool value) => new BlendableBool { value = value, alpha = 1f };
        public override string ToString() => value + " (" + alpha + ")";
    }
}
