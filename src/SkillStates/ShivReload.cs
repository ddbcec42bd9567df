/*
 * Runs the special's reload as an entity state whose length shrinks with attack speed. OnEnter
 * works out the total time and the mid and end click times. Every frame, the reload overlay is
 * held at the matching clip time, and FixedUpdate plays each click once its time passes. Only the
 * authority refills the weapon clip and returns to the main state. OnExit stops the overlay and,
 * if the reload was cut short, the sounds it started.
 */
using EntityStates;
using ShivMod.Survivors.Shiv.Components;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.SkillStates
{
    // Special: holds the reload pose for the whole state, clicks at the start, middle
    // and end, and refills the weapon clip once the reload completes.
    public class ShivReload : BaseState
    {
        float duration;
        float midAt;
        float endAt;
        bool refilled, midPlayed, endPlayed;
        /// <summary>
        /// The sound ids are kept so OnExit can stop them if the reload is interrupted.
        /// </summary>
        uint startId, midId, endId;
        ShivReloadOverlay overlay;

        /// <summary>
        /// Fraction of the reload done, from 0 to 1; a zero duration reads as complete.
        /// </summary>
        public float Progress => duration > 0f ? Mathf.Clamp01(fixedAge / duration) : 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed below 0.1 is treated as 0.1, which caps the reload at ten times its
            // base length.
            duration = ShivWeaponClip.baseReloadDuration / Mathf.Max(0.1f, attackSpeedStat);
            midAt = ShivReloadTiming.RealTime(ShivReloadTiming.midClipTime, duration);
            endAt = ShivReloadTiming.RealTime(ShivReloadTiming.endClipTime, duration);
            overlay = ShivReloadOverlay.For(GetModelAnimator());
            // Holding at 0 here shows the starting pose before the first Update runs.
            if (overlay != null) overlay.Hold(0f);
            startId = ShivReloadSfx.PlayStart(gameObject);
        }

        public override void Update()
        {
            base.Update();
            if (overlay != null)
                overlay.Hold(ShivReloadTiming.ClipTime(age, duration));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!midPlayed && fixedAge >= midAt)
            {
                midPlayed = true;
                midId = ShivReloadSfx.PlayMid(gameObject);
            }
            if (!endPlayed && fixedAge >= endAt)
            {
                endPlayed = true;
                endId = ShivReloadSfx.PlayEnd(gameObject);
            }
            // The clicks play on every instance, but the refill and the state change happen only
            // on the authority once duration has passed.
            if (!isAuthority || fixedAge < duration) return;
            // refilled limits the refill to one, even if the state runs another tick before the
            // state change takes effect.
            if (!refilled)
            {
                refilled = true;
                var clip = ShivWeaponClip.Of(characterBody);
                if (clip != null) clip.Refill();
            }
            outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (overlay != null)
                overlay.Stop();
            // Interrupted mid-reload: stop the clicks still playing.
            if (fixedAge < duration)
                ShivReloadSfx.Stop(new[] { startId, midId, endId });
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Interrupts of Skill priority or higher can end the reload early; OnExit then stops
            // the pending clicks.
            return InterruptPriority.Skill;
        }
    }
}
