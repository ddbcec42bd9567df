/*
 * Keeps an animator in its combat-run pose for holdSeconds after the last Mark call, then fades
 * the UpperBodyCombat layer out over blendSeconds and disables itself. Mark adds one component per
 * animator object on first use and re-arms the timer on every call.
 */
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public sealed class ShivCombatRunPose : MonoBehaviour
    {
        public static float holdSeconds = 1.0f;
        public static float blendSeconds = 0.2f;

        private static readonly int combatRun = Animator.StringToHash("combatRun");
        private Animator animator;
        private int layer = -1;
        private float until;
        private float weight;

        public static void Mark(Animator target)
        {
            if (target == null) return;
            var pose = target.GetComponent<ShivCombatRunPose>();
            if (pose == null)
            {
                pose = target.gameObject.AddComponent<ShivCombatRunPose>();
                pose.animator = target;
                pose.layer = target.GetLayerIndex("UpperBodyCombat");
            }
            pose.until = Time.time + holdSeconds;
            pose.enabled = true;
            target.SetBool(combatRun, true);
        }

        private void Update()
        {
            bool wanted = Time.time < until;
            // Weight moves 1/blendSeconds per second, so a full fade takes 0.2 s by default. Once
            // the hold ends, the bool is cleared every frame, and the component disables only
            // after the weight reaches zero.
            weight = Mathf.MoveTowards(weight, wanted ? 1f : 0f, Time.deltaTime / blendSeconds);
            if (animator == null)
            {
                enabled = false;
                return;
            }
            if (layer >= 0) animator.SetLayerWeight(layer, weight);
            if (wanted) return;
            animator.SetBool(combatRun, false);
            if (weight <= 0f) enabled = false;
        }
    }
}
