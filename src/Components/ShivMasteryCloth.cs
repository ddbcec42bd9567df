/*
 * Drives the Gilded Rage cloth bones once per frame, after animation has posed the body. On its
 * first late update it binds to the animated body mesh; if that fails it stays idle for good. On
 * each frame it hands the solver a matrix for every anchored node. It then resets or steps the
 * simulation and writes the solved poses onto the extra node transforms. The shared cloth data
 * must be assigned before that first update, because Setup sizes the node arrays from it. The
 * holder's world matrix is kept between frames so the solver state can be carried through the
 * holder's own movement.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using ShivMod.Modules.Config;

namespace ShivMod.Survivors.Shiv.Components
{
    // Cloth motion for the Gilded Rage parts (relic, tie, coat tail), driven by the shared cloth data.
    // <summary>Lives on the cloth holder. Per late update: static nodes follow their bones, the rest is solved with
    // gravity in local space; restarts on teleports, while the parts are hidden and when physics is off.</summary>
    [DefaultExecutionOrder(10000)]
    public class ShivMasteryCloth : MonoBehaviour
    {
        public static ConfigEntry<bool> physicsConfig;
        public static void InitConfig()
        {
            // Returns early once the entry exists, so it can be called before every build without
            // binding twice.
            if (physicsConfig != null) return;
            physicsConfig = MyConfig.Bind("Shiv Skins", "Gilded Rage cloth physics", true,
                "Gilded Rage relic, tie and coat tail swing with Deadlock's cloth settings (off: they follow the body rigidly).");
        }

        /// <summary>
        /// Starts empty so the visibility gate works before Setup runs. If Setup finds no part
        /// renderers, the gate is skipped and the cloth keeps running.
        /// </summary>
        private SkinnedMeshRenderer[] partRenderers = new SkinnedMeshRenderer[0];
        /// <summary>
        /// Static, so every holder reads whichever data BuildCloth assigned last.
        /// </summary>
        public static ShivClothData sharedData;
        private ShivClothSolver solver;
        private Transform[] skeleton;                // port rig bones, port ordering
        private Matrix4x4[] bindposes;
        private int[] staticBone;                    // skeleton index per static node, -1 if off
        private Transform[] nodeBones;               // runtime transform per solved node, null if off
        private Matrix4x4 lastWorld;
        /// <summary>
        /// While set, the next simulated frame resets the solver instead of advancing it.
        /// </summary>
        private bool snap = true;
        /// <summary>
        /// Latched after one failed Setup, so setup is not retried and the warning is not logged
        /// every frame.
        /// </summary>
        private bool setupFailed;
        private const float TeleportDistance = 8f;
        /// <summary>
        /// Scratch 3x4 matrix in row-major order (row*4+column), reused every frame to avoid
        /// allocations.
        /// </summary>
        private readonly float[] matrix = new float[12];

        private bool AnyPartVisible()
        {
            foreach (SkinnedMeshRenderer part in partRenderers) if (part != null && part.isVisible) return true;
            return false;
        }

        private bool Setup()
        {
            ShivClothData data = ShivMasteryCloth.sharedData;
            SkinnedMeshRenderer body = ShivModelBones.FindAnimatedBodyMesh(transform.parent);
            if (data == null || body == null || body.sharedMesh == null) return false;
            System.Collections.Generic.List<SkinnedMeshRenderer> found = new System.Collections.Generic.List<SkinnedMeshRenderer>();
            // Passing true includes inactive renderers, which matters because the parts are built
            // inactive.
            foreach (SkinnedMeshRenderer candidate in transform.parent.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (candidate.transform.parent == transform.parent && candidate.name.StartsWith("Gilded Rage ")) found.Add(candidate);
            partRenderers = found.ToArray();
            skeleton = body.bones;
            bindposes = body.sharedMesh.bindposes;
            // Both arrays must have exactly portBones entries, because staticBone indices address
            // skeleton and bindposes alike.
            if (skeleton == null || bindposes == null || skeleton.Length != data.portBones || bindposes.Length != data.portBones) return false;
            System.Collections.Generic.Dictionary<string, int> lookup = new System.Collections.Generic.Dictionary<string, int>();
            for (int index = 0; index < skeleton.Length; index++)
                if (skeleton[index] != null && !lookup.ContainsKey(skeleton[index].name)) lookup[skeleton[index].name] = index;
            staticBone = new int[data.nodes.Length];
            nodeBones = new Transform[data.nodes.Length];
            for (int i = 0; i < data.nodes.Length; i++)
            {
                ShivClothNode node = data.nodes[i];
                // Stays -1 when the node is not static or its anchor name is not on the rig; those
                // nodes are skipped each frame.
                staticBone[i] = node.@static && lookup.TryGetValue(node.anchor, out var anchor) ? anchor : -1;
                // Nodes whose bone index lies past the port rig are the extra bones that
                // BuildCloth made as direct children of this holder, so a plain name lookup finds
                // them.
                if (node.bone >= data.portBones) nodeBones[i] = transform.Find(node.name);
            }
            solver = new ShivClothSolver(data);
            snap = true;
            return true;
        }

        private void OnEnable()
        {
            // Forces a reset on re-enable, so spring state left from before deactivation is not
            // integrated.
            snap = true;
        }

        private void LateUpdate()
        {
            // The timing scope is disposed when the frame's work ends, even if it throws.
            using (ShivPerf.Scope timer = ShivPerf.Time("gilded cloth"))
            {
                LateUpdateTimed();
            }
        }

        private void LateUpdateTimed()
        {
            if (solver == null)
            {
                if (setupFailed) return;
                if (!Setup()) { setupFailed = true; Debug.LogWarning("[Shiv Mastery] Gilded Rage cloth could not set up on " + base.name + " (" + transform.root.name + ")."); return; }
                Debug.Log("[Shiv Mastery] Gilded Rage cloth running on " + transform.root.name + ".");
            }
            // The springs stay restarted while the Gilded Rage parts are not visible.
            if (partRenderers.Length != 0 && !AnyPartVisible()) { snap = true; return; }
            Matrix4x4 worldMatrix = transform.localToWorldMatrix;
            // The inverse maps world space into the holder's local space, which is the space the
            // solver works in.
            Matrix4x4 worldInverse = worldMatrix.inverse;
            // static nodes follow their bone
            for (int i = 0; i < staticBone.Length; i++)
            {
                int bone = staticBone[i];
                if (bone < 0 || skeleton[bone] == null) continue;
                // The bone's current pose in holder space times its bindpose maps bind-pose mesh
                // space to the current pose. This is identity when the bone sits exactly at its
                // bind pose relative to the holder.
                Matrix4x4 offset = worldInverse * skeleton[bone].localToWorldMatrix * bindposes[bone];
                for (int row = 0; row < 3; row++)
                    for (int column = 0; column < 4; column++) matrix[row * 4 + column] = offset[row, column];
                solver.SetStatic(i, matrix);
            }
            // A missing config entry counts as physics on.
            bool physics = physicsConfig == null || physicsConfig.Value;
            // Resets when snap is set, when physics is off, or on a teleport. With physics off
            // this resets every frame, so the nodes follow the body rigidly. Example: if the
            // holder moves from (0,0,0) to (10,0,0) in one frame, 10 is greater than 8, so the
            // solver resets instead of swinging.
            if (snap || !physics || (worldMatrix.GetColumn(3) - lastWorld.GetColumn(3)).magnitude > TeleportDistance)
            {
                solver.Reset();
                snap = false;
            }
            else
            {
                // Maps last frame's holder space into this frame's. Carrying the state through it
                // keeps the particles where they were in world space, so the holder's motion shows
                // up as cloth lag.
                Matrix4x4 parentDelta = worldInverse * lastWorld;
                for (int row = 0; row < 3; row++)
                    for (int column = 0; column < 4; column++) matrix[row * 4 + column] = parentDelta[row, column];
                solver.TransformState(matrix);
                // World down, expressed in holder space and normalised so that the holder's scale
                // does not change the length of the direction.
                Vector3 localGravity = worldInverse.MultiplyVector(Vector3.down).normalized;
                solver.Advance(Time.deltaTime, new ShivClothSolver.V(localGravity.x, localGravity.y, localGravity.z));
                // A state that is no longer finite is thrown away rather than written to the
                // bones.
                if (!solver.Finite()) solver.Reset();
            }
            // Stored after either branch, so the next frame measures its teleport distance and
            // delta against this frame.
            lastWorld = worldMatrix;
            // renderPosition holds three floats per node and renderRot nine.
            float[] position = solver.renderPosition;
            float[] rotation = solver.renderRot;
            for (int i = 0; i < nodeBones.Length; i++)
            {
                Transform node = nodeBones[i];
                if (node == null) continue;
                node.localPosition = new Vector3(position[i * 3], position[i * 3 + 1], position[i * 3 + 2]);
                // Reading the nine floats as a row-major 3x3, forward is the third column and up
                // is the second.
                Vector3 forward = new Vector3(rotation[i * 9 + 2], rotation[i * 9 + 5], rotation[i * 9 + 8]);
                Vector3 up = new Vector3(rotation[i * 9 + 1], rotation[i * 9 + 4], rotation[i * 9 + 7]);
                // Degenerate axes are skipped so LookRotation never gets a zero vector; the node
                // keeps its previous rotation.
                if (forward.sqrMagnitude > 1e-8f && up.sqrMagnitude > 1e-8f) node.localRotation = Quaternion.LookRotation(forward, up);
            }
        }
    }
}
