using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {
    // The pure rules behind Shiv's Deadlock movement and the alt fire's recoil: no engine state,
    // only the numbers the movement code passes in.
    public static class ShivMovementMath {
        /// <summary>
        /// One midair jump per airborne stretch; ShivDeadlockMovement resets the count on landing.
        /// </summary>
        public const int maxAirJumps = 1;
        /// <summary>
        /// Stamina an air jump or a dash-jump costs.
        /// </summary>
        public const float staminaCost = 1f;
        /// <summary>
        /// The flattest a slope tangent is taken to be, so the along-slope speed is at most twice
        /// the horizontal speed.
        /// </summary>
        private const float minFlatness = 0.5f;

        public enum DashJump {
            Allowed,
            // The jump came after the dash-jump window.
            TooLate,
            NoStamina,
        }

        /// <summary>
        /// Grounded alt-fire recoil from the aim direction: the push runs along the ground, away
        /// from the horizontal aim. Its magnitude is the horizontal share of the aim, raised when
        /// aiming into the floor: level aim gives 1, about 36° down the most (1.76), aiming up
        /// less than 1, straight up or down nothing (false).
        /// </summary>
        public static bool GroundRecoil(float aimX, float aimY, float aimZ, out float directionX, out float directionZ, out float magnitude) {
            directionX = directionZ = magnitude = 0f;
            float length = Mathf.Sqrt(aimX * aimX + aimY * aimY + aimZ * aimZ);
            if (length < 0.0001f) {
                return false;
            }
            float horizontal = Mathf.Sqrt(aimX * aimX + aimZ * aimZ) / length;
            if (horizontal < 0.001f) {
                return false;
            }
            float down = Mathf.Max(0f, -aimY / length);
            magnitude = horizontal * (1f + 2f * down);
            float flat = horizontal * length;
            directionX = -aimX / flat;
            directionZ = -aimZ / flat;
            return true;
        }

        public static bool CanAirJump(int airJumpsUsed, float stamina) {
            return airJumpsUsed < maxAirJumps && stamina >= staminaCost;
        }

        /// <summary>
        /// Speed along a slope tangent whose horizontal share is flatness, so that the ground
        /// track still covers horizontalSpeed: 10 m/s on a tangent of flatness 0.8 gives 12.5.
        /// </summary>
        public static float AlongSlopeSpeed(float horizontalSpeed, float flatness) {
            if (float.IsNaN(flatness)) {
                return horizontalSpeed;
            }
            return horizontalSpeed / Mathf.Clamp(flatness, minFlatness, 1f);
        }

        /// <summary>
        /// A jump during a grounded dash is a dash-jump up to windowEnd seconds into the dash and
        /// with a stamina to pay; a late jump is reported before missing stamina.
        /// </summary>
        public static DashJump GetDashJump(float dashAge, float windowEnd, float stamina) {
            if (dashAge > windowEnd) {
                return DashJump.TooLate;
            }
            return stamina >= staminaCost ? DashJump.Allowed : DashJump.NoStamina;
        }

        /// <summary>
        /// Horizontal speed that carries a jump launched at launchSpeed upward over distance metres
        /// of flat ground under gravity: the flight lasts 2 x launchSpeed / gravity. Never below
        /// minSpeed (run speed); with no flight time, minSpeed.
        /// </summary>
        public static float DashJumpSpeedForDistance(float distance, float launchSpeed, float gravity, float minSpeed) {
            if (launchSpeed <= 0f || gravity <= 0f || distance <= 0f) {
                return minSpeed;
            }
            float flightTime = 2f * launchSpeed / gravity;
            return Mathf.Max(distance / flightTime, minSpeed);
        }

        /// <summary>
        /// A dash-jump leaves at the computed forward speed, or keeps the dash's speed if that is
        /// faster.
        /// </summary>
        public static float DashJumpSpeed(float dashSpeed, float forwardSpeed) {
            return Mathf.Max(dashSpeed, forwardSpeed);
        }

        /// <summary>
        /// Turns the horizontal slide velocity (x, z) toward the wished direction by at most
        /// maxRadians, keeping its speed. A forced slide (the alt fire's recoil) only steers toward
        /// input less than 90° off its path, so pushing against the recoil cannot turn it around.
        /// </summary>
        public static void SteerSlide(ref float velocityX, ref float velocityZ, float wishX, float wishZ, float maxRadians, bool forced) {
            if (velocityX * velocityX + velocityZ * velocityZ < 0.0001f || wishX * wishX + wishZ * wishZ < 0.0001f || maxRadians <= 0f) {
                return;
            }
            // Signed angle from the velocity to the wish, counter-clockwise in (x, z).
            float angle = Mathf.Atan2(velocityX * wishZ - velocityZ * wishX, velocityX * wishX + velocityZ * wishZ);
            if (forced && Mathf.Abs(angle) > Mathf.PI * 0.5f) {
                return;
            }
            float turn = Mathf.Clamp(angle, -maxRadians, maxRadians);
            float cos = Mathf.Cos(turn);
            float sin = Mathf.Sin(turn);
            float x = velocityX;
            velocityX = x * cos - velocityZ * sin;
            velocityZ = x * sin + velocityZ * cos;
        }
    }
}
