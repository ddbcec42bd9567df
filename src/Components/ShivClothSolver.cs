/*
 * Simulates a cloak as position-based dynamics on flat float arrays. The caller stores each node's
 * rigid matrix with SetStatic and then calls Advance once per frame. Advance runs up to four
 * substeps that split the time since the last step. Each substep blends the static matrices,
 * predicts node motion toward goals, then alternates rod and collider projection. KeepStep shifts
 * each result into two buffers, and UpdateRender blends them into renderPosition and renderRot.
 * TransformState moves the whole state when the body moves rigidly, and Reset, also run on the
 * first Advance, snaps everything to the rest shape.
 */
using System;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// The cloak solver. One fixed-step PBD simulation drives the whole cloak: the controller moves
    /// the transforms but never decides the motion.
    /// </summary>
    public class ShivClothSolver
    {
        /// <summary>
        /// One tick of the solver's clock. Advance counts ticks with it, PerStep and the air-drag
        /// exponent treat one tick as the unit step, and UpdateRender's blend factor is measured in
        /// it.
        /// </summary>
        public const float StepTime = 1f / 60f;

        // A fixed 60 Hz clock alone changes state at multiples of 1/60 s. On a skewed display rate
        // (100 Hz, for example) the inter-frame interval then beats against the clock and the whole
        // cloak pulses at their difference rate. A capped, variable step on top brings the phase
        // close to the presentation.
        public const int MaxSteps = 4;

        public readonly ShivClothData data;
        public readonly int count;

        /// <summary>
        /// Flat node arrays: 3 floats per node for vectors and 9 for row-major 3x3 rotations, so
        /// node i sits at offset i*3 or i*9 throughout.
        /// </summary>
        public readonly float[] position; // solved positions (per-node PBD state)
        public readonly float[] velocity;
        /// <summary>
        /// Where each node is pulled this step. ComputeGoal rebuilds it, and ChainGoal rebuilds it
        /// for chain links.
        /// </summary>
        public readonly float[] goal;
        public readonly float[] rot; // solved world-space node frames (per STEP)
        /// <summary>
        /// Output for the caller. Dynamic nodes blend the last two steps, while static nodes come
        /// straight from the newest matrices.
        /// </summary>
        public readonly float[] renderPosition;
        public readonly float[] renderRot;
        private readonly float[] stepPosition; // the last two STEP states the render state lerps between
        private readonly float[] stepPositionBefore;
        private readonly float[] stepRot;
        private readonly float[] stepRotBefore;
        /// <summary>
        /// Reused buffers so the per-step matrix products allocate nothing. scratchA also carries
        /// results from a Frame or FromTo call into the multiply that follows.
        /// </summary>
        private readonly float[] scratchA = new float[9];
        private readonly float[] scratchB = new float[9];
        private readonly float[] scratch12 = new float[12];

        /// <summary>
        /// Per-node rigid 3x4 matrices, 12 floats each. staticNow is the latest value from
        /// SetStatic and staticBefore the value at the last step. staticStep is the blend between
        /// them that the current substep uses for goals, colliders and static rotations.
        /// </summary>
        private readonly float[] staticNow;
        private readonly float[] staticBefore;
        private readonly float[] staticStep;
        /// <summary>
        /// accumulator counts game time toward whole StepTime ticks and keeps the remainder.
        /// sinceStep is the time actually elapsed since the last step and becomes the substep
        /// length, so the two can differ by that remainder.
        /// </summary>
        private float accumulator;
        private float sinceStep;

        /// <summary>
        /// The previous step's goals. Step turns their change into a goal velocity.
        /// </summary>
        private readonly float[] goalPrevious;
        /// <summary>
        /// For each basis node, the Frame built from rest positions. UpdateRotations multiplies the
        /// current frame by its transpose; other nodes leave it zero and never read it.
        /// </summary>
        private readonly float[] restFrame;

        /// <summary>
        /// Positions being solved inside Step. Rods and colliders edit it in place before it
        /// becomes the new position.
        /// </summary>
        private readonly float[] predicted;
        private readonly bool[] isStatic;
        /// <summary>
        /// False until Reset has run. TransformState ignores moves before that, and Advance
        /// triggers Reset.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Index of the first static node named spine_3, or -1. When it is found, every chain link
        /// orients its rest offset by this node's rotation instead of its parent's.
        /// </summary>
        private readonly int chestNode;
        /// <summary>
        /// Collider shapes in world space for the current substep. They are allocated on first use,
        /// sized by the collider counts at that time, and the flat arrays repeat them in the layout
        /// Collide reads.
        /// </summary>
        private V[] capsuleNow;
        private V[] boxNow;
        private float[] capsuleFlat;
        private float[] capsuleRadius;
        private float[] boxFlat;
        private float[] boxHalf;
        private float[] nodeRadius;


        /// <summary>
        /// Allocates every per-node buffer once from the node count and starts rotations and static
        /// matrices at identity. It builds a rest frame for each node whose basis lists four
        /// indices with a non-negative first one. The solver is not ready until Reset.
        /// </summary>
        public ShivClothSolver(ShivClothData data)
        {
            this.data = data;
            this.count = data.nodes.Length;
            this.position = new float[count * 3];
            this.velocity = new float[count * 3];
            this.goal = new float[count * 3];
            this.goalPrevious = new float[count * 3];
            this.predicted = new float[count * 3];
            this.rot = new float[count * 9];
            this.restFrame = new float[count * 9];
            this.renderPosition = new float[count * 3];
            this.renderRot = new float[count * 9];
            this.stepPosition = new float[count * 3];
            this.stepPositionBefore = new float[count * 3];
            this.stepRot = new float[count * 9];
            this.stepRotBefore = new float[count * 9];
            this.staticNow = new float[count * 12];
            this.staticBefore = new float[count * 12];
            this.staticStep = new float[count * 12];
            this.isStatic = new bool[count];

            for (int i = 0; i < count; i++)
            {
                isStatic[i] = data.nodes[i].@static;
                SetIdentity(rot, i * 9);
                SetRigid(staticNow, i * 12, Identity3x4);
                var b = data.nodes[i].basis;
                if (b != null && b.Length == 4 && b[0] >= 0)
                {
                    // The argument order mirrors UpdateRotations: basis[0] to basis[1] sets the
                    // aim and basis[2] to basis[3] the second direction, so rest and current
                    // frames compare like with like.
                    Frame(Rest(b[1]), Rest(b[0]), Rest(b[3]), Rest(b[2]), restFrame, i * 9);
                }
            }

            Array.Copy(staticNow, staticBefore, staticNow.Length);
            this.chestNode = Array.FindIndex(data.nodes, n => n.@static && n.name == "spine_3");
        }

        /// <summary>
        /// Rest coordinates of node i as a vector. The matrices in staticStep carry these to goals.
        /// </summary>
        private V Rest(int i) { var r = data.nodes[i].rest; return new V(r[0], r[1], r[2]); }

        /// <summary>
        /// Stores one node's 3x4 matrix for the next Advance. It affects that node if static, any
        /// node naming it as goalParent or softParent, and colliders attached to it.
        /// </summary>
        public void SetStatic(int node, float[] matrix3x4) { SetRigid(staticNow, node * 12, matrix3x4); }

        private static void SetRigid(float[] dst, int o, float[] m)
        {
            for (int i = 0; i < 12; i++) dst[o + i] = m[i];
        }


        // Rigid move of the cloth itself (a dash carrying the body): positions, velocities and goals
        // inside the solve, and the two step states the render lerp interpolates between, so the
        // rendered cloth moves with the body instead of staying at the old place.
        public void TransformState(float[] m)
        {
            // Before Reset there is no state to move, and Reset rebuilds everything from the body
            // anyway.
            if (!ready) return;
            // m is a rigid 3x4, stored row by row with the translation in the fourth column.
            // Points take the full transform but velocities only the 3x3 part, so moving the body
            // adds no speed to the cloth.
            float m0 = m[0], m1 = m[1], m2 = m[2], m3 = m[3], m4 = m[4], m5 = m[5],
                m6 = m[6], m7 = m[7], m8 = m[8], m9 = m[9],
                m10 = m[10], m11 = m[11];
            var p = position;
            var v = velocity;
            var g = goal;

            for (int i = 0; i < count; i++)
            {
                int o = i * 3;
                float x = p[o], y = p[o + 1], z = p[o + 2];
                p[o] = m0 * x + m1 * y + m2 * z + m3;
                p[o + 1] = m4 * x + m5 * y + m6 * z + m7;
                p[o + 2] = m8 * x + m9 * y + m10 * z + m11;
                x = v[o]; y = v[o + 1]; z = v[o + 2];
                v[o] = m0 * x + m1 * y + m2 * z;
                v[o + 1] = m4 * x + m5 * y + m6 * z;
                v[o + 2] = m8 * x + m9 * y + m10 * z;
                // Goals move too. Step copies goal into goalPrevious before recomputing, so an
                // unmoved goal would turn the jump into a huge goal velocity.
                x = g[o]; y = g[o + 1]; z = g[o + 2];
                g[o] = m0 * x + m1 * y + m2 * z + m3;
                g[o + 1] = m4 * x + m5 * y + m6 * z + m7;
                g[o + 2] = m8 * x + m9 * y + m10 * z + m11;
                // Both step buffers move, so the render blend stays between two moved states
                // instead of stretching from the old place to the new one.
                Put(stepPosition, o, Mul(m, 0, Get(stepPosition, o)));
                Put(stepPositionBefore, o, Mul(m, 0, Get(stepPositionBefore, o)));
            }

            for (int i = 0; i < count; i++)
            {
                // staticBefore moves with the cloth, so the next Advance blends from the moved
                // matrices toward staticNow. staticNow is left for SetStatic to refresh.
                Compose(m, staticBefore, i * 12, scratch12);
                SetRigid(staticBefore, i * 12, scratch12);
                // Builds a row-major 3x3 from the rotation part of m by skipping every fourth
                // entry. Each stored rotation is then left-multiplied by it.
                for (int o = 0; o < 9; o++) scratchA[o] = m[(o / 3) * 4 + (o % 3)];
                Mul3(scratchA, 0, rot, i * 9, scratchB);
                for (int o = 0; o < 9; o++) rot[i * 9 + o] = scratchB[o];
                Mul3(scratchA, 0, stepRot, i * 9, scratchB);
                Array.Copy(scratchB, 0, stepRot, i * 9, 9);
                Mul3(scratchA, 0, stepRotBefore, i * 9, scratchB);
                Array.Copy(scratchB, 0, stepRotBefore, i * 9, 9);
            }
        }


        /// <summary>Snap the state to the current body: rest shape, zero velocity, assigned rotations.</summary>
        public void Reset()
        {
            // Collapsing all three static buffers onto staticNow makes the goals come from the
            // current body with no blend.
            Array.Copy(staticNow, staticBefore, staticNow.Length);
            Array.Copy(staticNow, staticStep, staticNow.Length);

            for (int i = 0; i < count; i++)
            {
                SetIdentity(rot, i * 9);
            }

            // Two passes are needed because chain goals read parent positions and rotations. Those
            // only hold the rest shape after the first pass's UpdateRotations, so the second pass
            // places chain links correctly.
            for (int settled = 0; settled < 2; settled++)
            {
                for (int i = 0; i < count; i++)
                {
                    if (isStatic[i])
                    {
                        RotationOf(staticStep, i * 12, rot, i * 9);
                    }
                    ComputeGoal(i);
                    int o = i * 3;
                    Put(position, o, Get(goal, o));
                    Put(velocity, o, new V());
                }
                UpdateRotations();
            }
            Array.Copy(goal, goalPrevious, goal.Length);

            // Called twice so both step buffers hold the reset state and the first render blend
            // has nothing stale to lerp from.
            KeepStep();
            KeepStep();
            accumulator = 0;
            sinceStep = 0;
            ready = true;
            UpdateRender(1f);
        }

        /// <summary>
        /// Advances by one frame's time and returns how many substeps ran, from 0 to MaxSteps. A
        /// non-positive or NaN time returns 0 before anything, render arrays included, is updated.
        /// </summary>
        public int Advance(float deltaTime, V gravityDirection)
        {
            if (!ready) Reset();
            if (!(deltaTime > 0f)) return 0;

            // One solve owns at most a 15 FPS stretch of game time; the stale remainder after a
            // pause or a hitch is dropped rather than repaid.
            float dt = Math.Min(deltaTime, 0.06666667f);
            // Example at 100 Hz (dt 0.01): the first frame leaves the accumulator at 0.01, takes
            // no step and renders at blend 0.6. The second reaches 0.02, takes one step with h =
            // 0.02 and leaves 0.00333. Steps follow the 60 Hz count, but each spans exactly the
            // time since the last.
            accumulator += dt;
            sinceStep += dt;
            // The 1e-5 tolerance keeps float sums such as 0.016666 from missing a tick through
            // rounding.
            int steps = Math.Min(MaxSteps, (int)((accumulator + 1e-5f) / StepTime));
            if (steps > 0)
            {
                // h is the real elapsed time split evenly, so substeps vary in length.
                float h = sinceStep / steps;
                for (int k = 1; k <= steps; k++)
                {
                    float f = (float)k / steps;
                    // Substep k of n blends the static matrices k/n of the way from the last
                    // step's to this frame's, for example 0.5 then 1.0 for two steps. The last
                    // substep therefore meets the body exactly. RotationOf re-orthogonalises
                    // wherever a rotation is read from a blend.
                    for (int i = 0; i < staticNow.Length; i++)
                    {
                        staticStep[i] = staticBefore[i] + (staticNow[i] - staticBefore[i]) * f;
                    }
                    Step(h, gravityDirection);
                    KeepStep();
                }
                // The remainder beyond the steps taken carries into the next frame. With the
                // four-step cap it can exceed one tick.
                accumulator = Math.Max(0f, accumulator - steps * StepTime);
                sinceStep = 0f;
                Array.Copy(staticNow, staticBefore, staticNow.Length);
            }

            // The blend factor is the fraction of a tick since the last step, capped at 1. It is 0
            // right after a step, so rendering shows the previous step and trails the newest solve
            // by up to one step.
            UpdateRender(Math.Min(1f, sinceStep / StepTime));
            return steps;
        }

        /// <summary>
        /// Shifts the newest solved state into the two step buffers. The order matters: the old
        /// newest state must move to Before before it is overwritten.
        /// </summary>
        private void KeepStep()
        {
            Array.Copy(stepPosition, stepPositionBefore, stepPosition.Length);
            Array.Copy(position, stepPosition, position.Length);
            Array.Copy(stepRot, stepRotBefore, stepRot.Length);
            Array.Copy(rot, stepRot, rot.Length);
        }

        /// <summary>
        /// Static nodes ignore alpha and show staticNow, the latest body matrix, so they stay on
        /// the body while dynamic nodes trail by the blend. Rotations are blended entry by entry.
        /// </summary>
        private void UpdateRender(float alpha)
        {
            for (int i = 0; i < count; i++)
            {
                int o = i * 3;
                int r = i * 9;
                if (isStatic[i])
                {
                    Put(renderPosition, o, Mul(staticNow, i * 12, Rest(i)));
                    RotationOf(staticNow, i * 12, renderRot, r);
                }
                else
                {
                    for (int k = 0; k < 3; k++)
                    {
                        renderPosition[o + k] = stepPositionBefore[o + k]
                            + (stepPosition[o + k] - stepPositionBefore[o + k]) * alpha;
                    }
                    for (int k = 0; k < 9; k++)
                    {
                        renderRot[r + k] = stepRotBefore[r + k]
                            + (stepRot[r + k] - stepRotBefore[r + k]) * alpha;
                    }
                }
            }
        }

        /// <summary>
        /// One solve of length h. It refreshes goals and predicts each dynamic node from velocity
        /// and goal pulls. It then projects rods and colliders several times, clamps drift from
        /// goals, derives velocity from the motion and rebuilds rotations.
        /// </summary>
        private void Step(float h, V down)
        {
            Array.Copy(goal, goalPrevious, goal.Length);
            for (int i = 0; i < count; i++) ComputeGoal(i);
            // Tuning values are per 60 Hz tick, and scale rescales them to h. For air drag,
            // airDrag 0.1 over a two-tick step keeps 0.9^2 = 0.81 of the velocity.
            float scale = h / StepTime;
            float drag = (float)Math.Pow(1.0 - data.airDrag, scale);

            for (int i = 0; i < count; i++)
            {
                int o = i * 3;
                var n = data.nodes[i];
                V xnow = Get(position, o);
                V target = Get(goal, o);
                if (isStatic[i])
                {
                    // Static nodes are placed at their goal so rods treat them as fixed anchors.
                    Put(predicted, o, target);
                    continue;
                }

                if (IsChainLink(i))
                {
                    // Chain links aim from their parent's predicted position. A parent earlier in
                    // node order already holds this step's prediction; a later one still holds the
                    // last step's.
                    target = ChainGoal(i, predicted);
                    Put(goal, o, target);
                }

                V v = Get(velocity, o);
                // Goal velocity is how fast the goal moved over this step, and forceAttraction
                // blends the node's velocity toward it.
                V goalVelocity = (target - Get(goalPrevious, o)) * (1f / h);
                v = V.Lerp(v, goalVelocity, PerStep(n.forceAttraction, scale));
                // Two kinds of damping apply. Air drag works per tick, scaled by h. Per-node drag
                // plus damping acts as an implicit factor 1/(1+c*h), which stays between 0 and 1
                // for non-negative c.
                v *= drag / (1f + (n.drag + n.damping) * h);
                v += down * (n.gravity * h);
                V p = xnow + v * h;
                // vertexAttraction pulls the predicted position straight toward the goal. For
                // example, 0.5 per tick covers 75% of the gap over a two-tick step.
                p = V.Lerp(p, target, PerStep(n.vertexAttraction, scale));
                Put(predicted, o, p);
            }

            // Colliders are placed once per step from the blended static matrices, before the
            // iterations that use them.
            PlaceColliders();

            // Each pass runs rods then colliders, so collisions have the last word. At least one
            // pass runs even when iterations is zero or negative.
            int solves = Math.Max(1, data.iterations);
            for (int iteration = 0; iteration < solves; iteration++)
            {
                SolveRods();
                Collide();
            }

            for (int i = 0; i < count; i++)
            {
                int o = i * 3;
                V p = Get(predicted, o);
                float stray = data.nodes[i].stray;
                // Chain goals are rebuilt from final positions, which nodes earlier in the order
                // already have, before the stray clamp reads them.
                if (IsChainLink(i)) Put(goal, o, ChainGoal(i, position));
                // stray caps how far a dynamic node may end up from its goal. An offset of 0.3
                // with stray 0.2 is scaled to 0.2 along the same direction; zero or less disables
                // the cap.
                if (!isStatic[i] && stray > 0f)
                {
                    V offset = p - Get(goal, o);
                    float length = offset.Length;
                    if (length > stray) p = Get(goal, o) + offset * (stray / length);
                }
                if (!isStatic[i])
                {
                    // Velocity comes from the actual move, so rod and collision corrections feed
                    // the next step's momentum. Static nodes' velocity is never updated.
                    Put(velocity, o, (p - Get(position, o)) * (1f / h));
                }
                Put(position, o, p);
            }
            UpdateRotations();
        }

        /// <summary>
        /// Converts a per-tick fraction into one for a step of rate ticks, so results match running
        /// the same time in 60 Hz ticks. For example, 0.5 at rate 2 gives 1 - 0.25 = 0.75. Amounts
        /// at or below 0 give 0 and amounts at or above 1 give 1.
        /// </summary>
        private static float PerStep(float amount, float rate)
        {
            if (amount <= 0f) return 0f;
            if (amount >= 1f) return 1f;
            return 1f - (float)Math.Pow(1.0 - amount, rate);
        }


        /// <summary>
        /// Picks a goal by node kind. Static nodes follow their own matrix. Nodes with a goalParent
        /// follow that node's matrix applied to their own rest coordinates, optionally mixed toward
        /// softParent's by softAlpha. Chain links hang off their skeleton parent, and any other
        /// node's goal is its raw rest coordinates.
        /// </summary>
        private void ComputeGoal(int i)
        {
            var n = data.nodes[i];
            V r = Rest(i);
            V g;
            if (isStatic[i])
            {
                g = Mul(staticStep, i * 12, r);
            }
            else if (n.goalParent >= 0)
            {
                g = Mul(staticStep, n.goalParent * 12, r);
                if (n.softParent >= 0 && n.softAlpha > 0f)
                {
                    g = V.Lerp(g, Mul(staticStep, n.softParent * 12, r), n.softAlpha);
                }
            }
            else if (n.skelParent >= 0)
            {
                g = ChainGoal(i, position);
            }
            else
            {
                g = r;
            }
            Put(goal, i * 3, g);
        }

        private bool IsChainLink(int i)
        {
            // A chain link is a dynamic node with no goalParent but a skeleton parent. Its goal
            // depends on solved positions rather than on matrices.
            return !isStatic[i] && data.nodes[i].goalParent < 0 && data.nodes[i].skelParent >= 0;
        }

        /// <summary>
        /// The goal is the parent's position plus the rest offset from parent to node. That offset
        /// is rotated by the chest rotation when spine_3 exists, else by the parent's rotation.
        /// positions selects predicted or solved state.
        /// </summary>
        private V ChainGoal(int i, float[] positions)
        {
            int p = data.nodes[i].skelParent;
            return Get(positions, p * 3) + MulRot(rot, (chestNode >= 0 ? chestNode : p) * 9, Rest(i) - Rest(p));
        }

        /// <summary>
        /// A Gauss-Seidel pass over rods that keeps each rod's endpoint distance within [rodMin,
        /// rodMax]. It writes predicted in place, so later rods see earlier corrections. Rods
        /// between two static nodes, of zero length or already in range are skipped.
        /// </summary>
        private void SolveRods()
        {
            var rodA = data.rodA;
            var rodB = data.rodB;
            var rodMin = data.rodMin;
            var rodMax = data.rodMax;
            var rodWeight0 = data.rodWeight0;
            var x = predicted;
            var isStatic = this.isStatic;
            for (int k = 0; k < rodA.Length; k++)
            {
                int a = rodA[k], b = rodB[k];
                bool sa = isStatic[a], sb = isStatic[b];
                if (sa && sb) continue;
                int oa = a * 3, ob = b * 3;
                float ax = x[oa], ay = x[oa + 1], az = x[oa + 2];
                float bx = x[ob], by = x[ob + 1], bz = x[ob + 2];
                float dx = bx - ax, dy = by - ay, dz = bz - az;
                float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (length < 1e-9f) continue;
                float target = length < rodMin[k] ? rodMin[k] : length > rodMax[k] ? rodMax[k] : length;
                if (target == length) continue;
                // Example: length 2 with max 1.5 gives excess 0.25 and a correction of (0.5,0,0)
                // along a to b. With weight0 at 0.5, each end moves 0.25 and the new length is
                // 1.5.
                float excess = (length - target) / length;
                float cdx = dx * excess, cdy = dy * excess, cdz = dz * excess;
                // Weight is the share of the correction each end takes. A static end takes none
                // and the other end takes all; otherwise rodWeight0 goes to a and the rest to b.
                float weight0 = sa ? 0f : sb ? 1f : rodWeight0[k];
                float weight1 = 1f - weight0;
                x[oa] = ax + cdx * weight0;
                x[oa + 1] = ay + cdy * weight0;
                x[oa + 2] = az + cdz * weight0;
                x[ob] = bx - cdx * weight1;
                x[ob + 1] = by - cdy * weight1;
                x[ob + 2] = bz - cdz * weight1;
            }
        }

        /// <summary>
        /// Transforms each capsule's endpoints and each box's center and axes by its node's blended
        /// matrix, then flattens them. A capsule becomes start, segment and squared length (7
        /// floats) plus two end radii. A box becomes center plus three unit axes (12 floats) plus
        /// half extents. Axes use only the direction part and are renormalised, so matrix scale
        /// does not stretch them.
        /// </summary>
        private void PlaceColliders()
        {
            int capsules = data.capsules != null ? data.capsules.Length : 0;
            int boxes = data.boxes != null ? data.boxes.Length : 0;
            // Allocation happens once, sized from the collider counts at the first call.
            if (capsuleNow == null)
            {
                capsuleNow = new V[capsules * 2];
                boxNow = new V[boxes * 4];
            }
            for (int i = 0; i < capsules; i++)
            {
                var c = data.capsules[i];
                capsuleNow[i * 2] = Mul(staticStep, c.node * 12, new V(c.c0[0], c.c0[1], c.c0[2]));
                capsuleNow[i * 2 + 1] = Mul(staticStep, c.node * 12, new V(c.c1[0], c.c1[1], c.c1[2]));
            }
            for (int i = 0; i < boxes; i++)
            {
                var b = data.boxes[i];
                boxNow[i * 4] = Mul(staticStep, b.node * 12, new V(b.center[0], b.center[1], b.center[2]));
                for (int a = 0; a < 3; a++)
                {
                    boxNow[i * 4 + 1 + a] = MulDir(staticStep, b.node * 12,
                        new V(b.axes[a * 3], b.axes[a * 3 + 1], b.axes[a * 3 + 2])).Normalized;
                }
            }

            if (capsuleFlat == null)
            {
                capsuleFlat = new float[capsules * 7];
                capsuleRadius = new float[capsules * 2];
                boxFlat = new float[boxes * 12];
                boxHalf = new float[boxes * 3];
            }
            for (int i = 0; i < capsules; i++)
            {
                V a = capsuleNow[i * 2], ab = capsuleNow[i * 2 + 1] - a;
                int o = i * 7;
                capsuleFlat[o] = a.x; capsuleFlat[o + 1] = a.y; capsuleFlat[o + 2] = a.z;
                capsuleFlat[o + 3] = ab.x; capsuleFlat[o + 4] = ab.y; capsuleFlat[o + 5] = ab.z;
                capsuleFlat[o + 6] = V.Dot(ab, ab);
                capsuleRadius[i * 2] = data.capsules[i].r0;
                capsuleRadius[i * 2 + 1] = data.capsules[i].r1;
            }
            for (int i = 0; i < boxes; i++)
            {
                for (int a = 0; a < 4; a++)
                {
                    V w = boxNow[i * 4 + a];
                    boxFlat[i * 12 + a * 3] = w.x;
                    boxFlat[i * 12 + a * 3 + 1] = w.y;
                    boxFlat[i * 12 + a * 3 + 2] = w.z;
                }
                for (int a = 0; a < 3; a++) boxHalf[i * 3 + a] = data.boxes[i].half[a];
            }
        }

        /// <summary>
        /// Pushes each dynamic node with a positive radius out of every capsule and then every box
        /// in turn. Each test starts from the position the previous one left.
        /// </summary>
        private void Collide()
        {
            // Locals: this loop runs on every dynamic node, on every pass, of every step.
            int capsules = data.capsules != null ? data.capsules.Length : 0;
            int boxes = data.boxes != null ? data.boxes.Length : 0;
            if (nodeRadius == null)
            {
                nodeRadius = new float[count];
                for (int i = 0; i < count; i++) nodeRadius[i] = data.nodes[i].radius;
            }
            var p = predicted;
            var cap = capsuleFlat;
            var capR = capsuleRadius;
            var boxW = boxFlat;
            var boxH = boxHalf;
            var nodeR = nodeRadius;
            var isStatic = this.isStatic;

            for (int node = 0; node < count; node++)
            {
                if (isStatic[node]) continue;
                float r = nodeR[node];
                if (r <= 0f) continue;

                int o = node * 3;
                float x = p[o], y = p[o + 1], z = p[o + 2];

                for (int i = 0; i < capsules; i++)
                {
                    int co = i * 7;
                    float ax = cap[co], ay = cap[co + 1], az = cap[co + 2];
                    float abx = cap[co + 3], aby = cap[co + 4], abz = cap[co + 5], lenSq = cap[co + 6];
                    // f is the node's projection onto the segment, clamped to [0,1]. A degenerate
                    // capsule uses f = 0, its start point.
                    float f = lenSq > 1e-18f ? Clamp01(((x - ax) * abx + (y - ay) * aby + (z - az) * abz) / lenSq) : 0f;
                    float sx = ax + abx * f, sy = ay + aby * f, sz = az + abz * f;
                    float cx = x - sx, cy = y - sy, cz = z - sz;
                    // The capsule radius tapers linearly from r0 to r1 along the segment. The node
                    // radius is added, so the node's surface rather than its center touches the
                    // capsule.
                    float rCap = capR[i * 2] + (capR[i * 2 + 1] - capR[i * 2]) * f + r;
                    float d = (float)Math.Sqrt(cx * cx + cy * cy + cz * cz);
                    // Inside nodes are moved radially out to the surface. A node exactly on the
                    // axis has no direction and is left where it is.
                    if (d < rCap && d > 1e-12f)
                    {
                        float k = rCap / d;
                        x = sx + cx * k;
                        y = sy + cy * k;
                        z = sz + cz * k;
                    }
                }

                for (int i = 0; i < boxes; i++)
                {
                    int b = i * 12;
                    // A separating-axis test in the box's frame: an axis where the node sphere
                    // clears the face ends the test; otherwise the shallowest axis wins. Example:
                    // half 1, radius 0.1 and local coordinates (0.8, 0.2, -0.5) give gaps 0.3, 0.9
                    // and 0.6, so the node moves 0.3 along +axis 0, to 1.1.
                    float qx = x - boxW[b], qy = y - boxW[b + 1], qz = z - boxW[b + 2];
                    int axis = -1;
                    float penetration = float.MaxValue;
                    float sign = 1f;
                    bool inside = true;
                    for (int a = 0; a < 3; a++)
                    {
                        int ao = b + 3 + a * 3;
                        float proj = qx * boxW[ao] + qy * boxW[ao + 1] + qz * boxW[ao + 2];
                        float gap = boxH[i * 3 + a] + r - Math.Abs(proj);
                        if (gap <= 0f) { inside = false; break; }
                        if (gap < penetration) { penetration = gap; axis = a; sign = proj >= 0f ? 1f : -1f; }
                    }
                    if (inside && axis >= 0)
                    {
                        int ao = b + 3 + axis * 3;
                        float push = penetration * sign;
                        x += boxW[ao] * push;
                        y += boxW[ao + 1] * push;
                        z += boxW[ao + 2] * push;
                    }
                }

                p[o] = x; p[o + 1] = y; p[o + 2] = z;
            }
        }

        /// <summary>
        /// Rebuilds each node's rotation in index order. Static nodes take it from their blended
        /// matrix, and basis nodes from the rotation taking the rest frame to the current frame of
        /// their basis points. Nodes with only a skeleton parent take the parent's rotation, turned
        /// so the rest bone to their child points along the current bone. Nodes with none of these
        /// keep their previous rotation.
        /// </summary>
        private void UpdateRotations()
        {
            for (int i = 0; i < count; i++)
            {
                var n = data.nodes[i];
                if (isStatic[i])
                {
                    RotationOf(staticStep, i * 12, rot, i * 9);
                    continue;
                }

                var b = n.basis;
                if (b != null && b.Length == 4 && b[0] >= 0)
                {
                    Frame(Get(position, b[1] * 3), Get(position, b[0] * 3), Get(position, b[3] * 3), Get(position, b[2] * 3), scratchA, 0);
                    // The current frame times the transposed rest frame is the rotation that maps
                    // rest axes onto current axes.
                    MulTransposed(scratchA, restFrame, i * 9, rot, i * 9);
                    continue;
                }

                if (n.skelParent < 0) continue;
                int p = n.skelParent;
                // Copies the parent's rotation; a parent later in node order supplies its previous
                // value. Without a child, this copy is final.
                for (int k = 0; k < 9; k++) rot[i * 9 + k] = rot[p * 9 + k];
                if (n.child < 0) continue;
                // restBone is the rest offset to the child as the parent's rotation would place
                // it. FromTo turns it onto the actual bone, and that turn is applied on top of the
                // parent's rotation.
                V restBone = MulRot(rot, p * 9, Rest(n.child) - Rest(i));
                V bone = Get(position, n.child * 3) - Get(position, i * 3);
                FromTo(restBone, bone, scratchA);
                Mul3(scratchA, 0, rot, p * 9, scratchB);
                for (int k = 0; k < 9; k++) rot[i * 9 + k] = scratchB[k];
            }
        }


        public static V Get(float[] a, int o) { return new V(a[o], a[o + 1], a[o + 2]); }
        public static void Put(float[] a, int o, V v) { a[o] = v.x; a[o + 1] = v.y; a[o + 2] = v.z; }
        private static float Clamp01(float t) { return t < 0f ? 0f : t > 1f ? 1f : t; }


        private static void SetIdentity(float[] m, int o)
        {
            // In a row-major 3x3, indices 0, 4 and 8 are the diagonal.
            for (int i = 0; i < 9; i++) m[o + i] = (i % 4 == 0) ? 1f : 0f;
        }

        // Rigid 3x4 matrices are stored row by row, the fourth column holding the translation.
        private static V Mul(float[] m, int o, V p)
        {
            return new V(
                m[o + 0] * p.x + m[o + 1] * p.y + m[o + 2] * p.z + m[o + 3],
                m[o + 4] * p.x + m[o + 5] * p.y + m[o + 6] * p.z + m[o + 7],
                m[o + 8] * p.x + m[o + 9] * p.y + m[o + 10] * p.z + m[o + 11]);
        }

        private static V MulDir(float[] m, int o, V p)
        {
            return new V(
                m[o + 0] * p.x + m[o + 1] * p.y + m[o + 2] * p.z,
                m[o + 4] * p.x + m[o + 5] * p.y + m[o + 6] * p.z,
                m[o + 8] * p.x + m[o + 9] * p.y + m[o + 10] * p.z);
        }

        private static V MulRot(float[] r, int o, V p)
        {
            return new V(
                r[o + 0] * p.x + r[o + 1] * p.y + r[o + 2] * p.z,
                r[o + 3] * p.x + r[o + 4] * p.y + r[o + 5] * p.z,
                r[o + 6] * p.x + r[o + 7] * p.y + r[o + 8] * p.z);
        }

        /// <summary>
        /// Composes two rigid 3x4 matrices with a applied after b. The rotation is a·b, and the
        /// translation is a's rotation of b's translation plus a's own. r must not alias a or b.
        /// </summary>
        private static void Compose(float[] a, float[] b, int o, float[] r)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    float s = 0f;
                    for (int k = 0; k < 3; k++)
                        s += a[i * 4 + k] * b[o + k * 4 + j];
                    r[i * 4 + j] = s + (j == 3 ? a[i * 4 + 3] : 0f);
                }
            }
        }

        // Keeps a bone's aim, orthogonalises the second column against it, plus the third: a
        // rotation, never a mirrored frame, whatever shape the transforms hold.
        private static void RotationOf(float[] m, int o, float[] dst, int d)
        {
            V x = new V(m[o], m[o + 4], m[o + 8]).Normalized;
            V y = new V(m[o + 1], m[o + 5], m[o + 9]);
            y = (y - x * V.Dot(y, x)).Normalized;
            V z = V.Cross(x, y);
            // Written as columns, so MulRot with dst maps local axes to world.
            dst[d + 0] = x.x; dst[d + 1] = y.x; dst[d + 2] = z.x;
            dst[d + 3] = x.y; dst[d + 4] = y.y; dst[d + 5] = z.y;
            dst[d + 6] = x.z; dst[d + 7] = y.z; dst[d + 8] = z.z;
        }

        /// <summary>
        /// A right-handed frame whose third column follows the first direction and whose first column
        /// is perpendicular to the second, with a fallback axis when they are nearly parallel.
        /// </summary>
        private static void Frame(V x1, V x0, V y1, V y0, float[] dst, int d)
        {
            V x = (x1 - x0).Normalized;
            V y = V.Cross(y1 - y0, x).Normalized;
            // Normalized returns zero for near-zero vectors, so a length under 0.5 means the two
            // directions were parallel or one had no length. The fallback then crosses with world
            // up, or with world X when the aim is nearly vertical.
            if (y.Length < 0.5f)
            {
                y = V.Cross(Math.Abs(x.y) < 0.9f ? new V(0f, 1f, 0f) : new V(1f, 0f, 0f), x).Normalized;
            }
            V z = V.Cross(x, y);
            dst[d + 0] = y.x; dst[d + 1] = z.x; dst[d + 2] = x.x;
            dst[d + 3] = y.y; dst[d + 4] = z.y; dst[d + 5] = x.y;
            dst[d + 6] = y.z; dst[d + 7] = z.z; dst[d + 8] = x.z;
        }

        /// <summary>
        /// dst is a, read from offset 0, times the transpose of b at offset o.
        /// </summary>
        private static void MulTransposed(float[] a, float[] b, int o, float[] dst, int d)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    float s = 0f;
                    for (int k = 0; k < 3; k++)
                        s += a[i * 3 + k] * b[o + j * 3 + k];
                    dst[d + i * 3 + j] = s;
                }
            }
        }

        /// <summary>
        /// Row-major 3x3 product a·b into dst from offset 0. dst must not alias an input, hence the
        /// scratch buffers and copies at the call sites.
        /// </summary>
        private static void Mul3(float[] a, int ao, float[] b, int bo, float[] dst)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    float s = 0f;
                    for (int k = 0; k < 3; k++)
                        s += a[ao + i * 3 + k] * b[bo + k * 3 + j];
                    dst[i * 3 + j] = s;
                }
            }
        }

        /// <summary>
        /// The rotation turning direction a onto direction b about their common perpendicular, from
        /// the axis-angle formula with sine and cosine taken from the cross and dot products.
        /// Parallel, opposite or zero-length inputs give identity.
        /// </summary>
        private static void FromTo(V a, V b, float[] m)
        {
            a = a.Normalized;
            b = b.Normalized;
            V axis = V.Cross(a, b);
            float cos = V.Dot(a, b);
            float sin = axis.Length;
            if (sin < 1e-6f) { SetIdentity(m, 0); return; }
            axis *= 1f / sin;
            float t = 1f - cos;
            float x = axis.x, y = axis.y, z = axis.z;
            m[0] = cos + x * x * t;
            m[1] = x * y * t - z * sin;
            m[2] = x * z * t + y * sin;
            m[3] = y * x * t + z * sin;
            m[4] = cos + y * y * t;
            m[5] = y * z * t - x * sin;
            m[6] = z * x * t - y * sin;
            m[7] = z * y * t + x * sin;
            m[8] = cos + z * z * t;
        }

        /// <summary>
        /// Checks only positions for NaN or infinity. Rotations, velocities and render arrays are
        /// not examined.
        /// </summary>
        public bool Finite()
        {
            foreach (float value in position)
            {
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            return true;
        }

        static readonly float[] Identity3x4 = { 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f };


        public struct V
        {
            public float x, y, z;
            public V(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
            public static V operator +(V a, V b) { return new V(a.x + b.x, a.y + b.y, a.z + b.z); }
            public static V operator -(V a, V b) { return new V(a.x - b.x, a.y - b.y, a.z - b.z); }
            public static V operator *(V a, float s) { return new V(a.x * s, a.y * s, a.z * s); }
            public static float Dot(V a, V b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

            public static V Cross(V a, V b)
            {
                return new V(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
            }

            public static V Lerp(V a, V b, float t)
            {
                return a + (b - a) * t;
            }

            public float Length { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
            /// <summary>
            /// Vectors of length 1e-12 or less normalize to zero instead of dividing by zero, and
            /// Frame and FromTo rely on that zero.
            /// </summary>
            public V Normalized { get { float l = Length; return l > 1e-12f ? this * (1f / l) : new V(0, 0, 0); } }
        }
    }
}
