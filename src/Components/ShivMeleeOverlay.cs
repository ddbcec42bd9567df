using UnityEngine;
using UnityEngine.Rendering;

namespace ShivMod.Survivors.Shiv.Components;

// Plays the Deadlock melee clip on the bones under spine_0, layered over the base locomotion.
[DefaultExecutionOrder(50)]
public sealed class ShivMeleeOverlay : ShivBoneOverlay
{
    protected override string Label => "Melee";

    /// <summary>
    /// Only spine_0 and its children are driven; legs stay on the base animation.
    /// </summary>
    protected override string[] Roots => ["spine_0"];

    protected override AnimationClip LoadClip()
    {
        return ShivSliceAndDiceAnim.MeleeClip;
    }

    public static ShivMeleeOverlay For(Animator animator)
    {
        return ShivBoneOverlay.For<ShivMeleeOverlay>(animator);
    }
}
