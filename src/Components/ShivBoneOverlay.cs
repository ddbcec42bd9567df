using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Base for the Shiv bone overlays: samples a clip onto a set of bone chains on top of the animator's pose and blends it in
    // and out. Rotations always come from the clip; positions only when the overlay asks for them.
    public abstract class ShivBoneOverlay : MonoBehaviour
    {
        protected abstract string Label { get; }
        protected abstract string[] Roots { get; }
        protected abstract AnimationClip LoadClip();
        // True when the clip's bone positions are blended in as well; otherwise the animator's positions are kept.
        protected virtual bool UseClipPositions => false;
        // Chains taken out of the overlaid set again.
        protected virtual string[] ExcludedRoots => null;
        // A bone whose world rotation stays as the animator left it.
        protected virtual string KeepWorldRotationBone => null;
        protected virtual float FadeInTime => fadeIn;
        protected virtual float FadeOutTime => fadeOut;
        // Pose the target at clipTime. Default: samples the whole clip.
        protected virtual void Sample(GameObject target, float clipTime) => clip.SampleAnimation(target, clipTime);

        public float ClipLength => clip != null ? clip.length : 0f;

        protected Transform[] Bones => bones;                 // every bone of the animated skeleton
        protected bool[] Overlaid => overlaid;
        protected Animator OverlayAnimator => animator;

        /// <summary>
        /// Returns the overlay on the animator's object, adding and building one on first use; null
        /// when the animator is null or building failed, so callers must check before Play.
        /// </summary>
        protected static T For<T>(Animator animator) where T : ShivBoneOverlay
        {
            if (animator == null)
            {
                return null;
            }
            T overlay = animator.GetComponent<T>();
            if (overlay == null)
            {
                overlay = animator.gameObject.AddComponent<T>();
                overlay.Build(animator);
            }
            return overlay.ready ? overlay : null;
        }

        private void Build(Animator target)
        {
            animator = target;
            clip = LoadClip();
            Transform model = animator.transform.Find(ShivModelBones.AnimatedSkeleton);
            var chains = new HashSet<Transform>();
            foreach (string root in Roots)
            {
                Transform chain = ShivModelBones.FindAnimated(animator.transform, root);
                if (chain == null)
                {
                    // One missing root clears every chain, so the overlay turns off rather than
                    // driving a partial set.
                    chains.Clear();
                    break;
                }
                if (firstRoot == null)
                {
                    firstRoot = chain;
                }
                // Includes the root itself and inactive descendants; a bone under two roots is
                // counted once by the set.
                chains.UnionWith(chain.GetComponentsInChildren<Transform>(true));
            }
            if (ExcludedRoots != null)
            {
                foreach (string excluded in ExcludedRoots)
                {
                    Transform chain = ShivModelBones.FindAnimated(animator.transform, excluded);
                    if (chain != null)
                    {
                        // Exclusions are applied after all roots, so an excluded chain nested
                        // inside a root is removed from it; an excluded name that isn't found is
                        // ignored.
                        chains.ExceptWith(chain.GetComponentsInChildren<Transform>(true));
                    }
                }
            }
            if (KeepWorldRotationBone != null)
            {
                keepWorld = ShivModelBones.FindAnimated(animator.transform, KeepWorldRotationBone);
            }
            // Checked only after the lookups so the warning can name what failed; ready stays
            // false and For returns null from then on.
            if (clip == null || chains.Count == 0 || model == null)
            {
                Debug.LogWarning("[Shiv " + Label + " Overlay] " + (clip == null ? "clip" : "bones " + string.Join(", ", Roots)) + " missing; overlay off.");
                return;
            }
            // The saved arrays are indexed in parallel with bones, so they must keep its order and
            // length.
            bones = model.GetComponentsInChildren<Transform>(true);
            overlaid = new bool[bones.Length];
            int count = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                if (chains.Contains(bones[i]))
                {
                    overlaid[i] = true;
                    count++;
                }
            }
            savedPosition = new Vector3[bones.Length];
            savedScale = new Vector3[bones.Length];
            savedRotation = new Quaternion[bones.Length];
            ready = true;
            // The counter is static and shared by all overlay types, so at most six ready reports
            // are logged in total.
            if (reports++ < 6)
            {
                Debug.Log("[Shiv " + Label + " Overlay] Ready: " + count + " overlaid bones of " + bones.Length + ", clip " + clip.name + ".");
            }
        }

        private AnimationClip clip;

        /// <summary>
        /// Rate maps the clip span onto the wanted duration: length 0.8 over duration 0.4 gives
        /// rate 2. Time stops at end rather than looping.
        /// </summary>
        public void Play(float start, float length, float duration = -1) { time = start; end = start + length; rate = duration > 0 ? length / duration : 1f; playing = true; holding = false; }
        /// <summary>
        /// Hold with the same end as time keeps the clip pinned at one pose while the weight still
        /// fades in.
        /// </summary>
        public void Hold(float at) { time = at; end = at; holding = true; playing = true; }      // freeze at that clip time
        public void Stop() => playing = false;                        // everything unpins over the fade-out

        private Transform[] bones;
        private bool[] overlaid;
        private Transform firstRoot;                  // the chain's root, asked for its deviation in the diagnostic
        private Vector3[] savedPosition, savedScale;
        private Quaternion[] savedRotation;
        private float weight, time, rate = 1f, end;
        private bool playing, holding, ready, verified;
        private static int reports;
        private Transform keepWorld;
        private Animator animator;

        public static float fadeIn = 0.06f, fadeOut = 0.12f;

        private void Update()
        {
            if (!ready) return;
            if (playing && !holding)
            {
                // Clamped at end, so a finished clip holds its last pose until Stop.
                time = Mathf.Min(time + Time.deltaTime * rate, end);
            }
            // Weight moves by dt over the fade time: with a fade-in of 0.06 and a 0.02 frame it
            // rises a third per frame.
            weight = Mathf.MoveTowards(weight, playing ? 1f : 0f, Time.deltaTime / (playing ? FadeInTime : FadeOutTime));
        }

        private void LateUpdate()
        {
            // Runs after the animator has written its pose this frame, so the saved values are the
            // animator's pose.
            if (!ready || weight <= 0f || animator == null || !animator.isActiveAndEnabled) return;
            for (int i = 0; i < bones.Length; i++)                       // remember the animator's pose
            {
                Transform bone = bones[i];
                if (bone == null) continue;
                savedPosition[i] = bone.localPosition;
                savedRotation[i] = bone.localRotation;
                savedScale[i] = bone.localScale;
            }
            Quaternion original = firstRoot.localRotation;
            // Captured before sampling, since sampling overwrites this bone's world rotation.
            Quaternion keptWorld = keepWorld != null ? keepWorld.rotation : Quaternion.identity;
            float biggest = 0f;
            string which = "-";
            Sample(animator.gameObject, time);
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = bones[i];
                if (bone == null) continue;
                if (overlaid[i])
                {
                    // At weight 0.5 the bone sits halfway between the animator's and the clip's
                    // rotation.
                    bone.localRotation = Quaternion.Slerp(savedRotation[i], bone.localRotation, weight);   // rotation comes from the clip
                    if (!verified)
                    {
                        float turn = Quaternion.Angle(savedRotation[i], bone.localRotation);
                        if (turn > biggest)
                        {
                            biggest = turn;
                            which = bone.name;
                        }
                    }
                    bone.localPosition = UseClipPositions ? Vector3.Lerp(savedPosition[i], bone.localPosition, weight) : savedPosition[i];
                }
                else
                {
                    // A bone we don't drive keeps the animator's pose - the sampling above wrote every bone of the skeleton.
                    bone.localPosition = savedPosition[i];
                    bone.localRotation = savedRotation[i];
                }
                // Scale is never taken from the clip.
                bone.localScale = savedScale[i];
            }
            if (keepWorld != null)
            {
                // Applied last, after all local rotations, so its parents' overlaid rotations
                // cannot move it.
                keepWorld.rotation = keptWorld;
            }
            // Diagnostic: one report per overlay that it is doing something.
            if (!verified && weight >= 1f && time > 0.15f)
            {
                verified = true;
                Debug.Log("[Shiv " + Label + " Overlay] Active: " + firstRoot.name + " turned " + Quaternion.Angle(original, firstRoot.localRotation).ToString("F1") + " deg, biggest change " + which + " " + biggest.ToString("F1") + " deg from the controller pose at clip time " + time.ToString("F2") + ".");
            }
        }
    }
}
