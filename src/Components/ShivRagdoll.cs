/*
 * Builds a physics ragdoll on a model's animated skeleton from the fixed parts table. Setup first
 * resolves every bone and its end bone, and gives up without touching the model if any is missing.
 * It then gives each bone a kinematic rigidbody, a disabled capsule collider cut to the bone's
 * length, and, for every part except the root, a character joint to its parent's rigidbody. The
 * bones are then handed to the model's RagdollController, which is created if absent or repointed
 * if present, with the previous bones made inert. The ShivRagdollSelfIgnore component added at the
 * end also makes later Setup calls on the same model return false.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {

    public static class ShivRagdoll {

        /// <summary>
        /// One table row per limb: bone is the transform that moves, toward is the transform that
        /// sets the capsule's length and the joint axis, and parent is the bone the joint connects
        /// to (null only for the root). The swing and twist joint limits are in degrees.
        /// </summary>
        private struct Part {
            public string bone;
            public string toward;
            public string parent;
            public float radius;
            public float mass;
            public float swing;
            public float twist;
        }

        // Root first. radius/mass per limb by size (upper sections thicker than lower).
        private static readonly Part[] parts = {
            new Part { bone = "pelvis",      toward = "spine_1",     parent = null,          radius = 0.17f,  mass = 12f },
            new Part { bone = "spine_1",     toward = "spine_3",     parent = "pelvis",      radius = 0.15f,  mass = 8f,  swing = 25f, twist = 15f },
            new Part { bone = "spine_3",     toward = "neck_0",      parent = "spine_1",     radius = 0.17f,  mass = 10f, swing = 25f, twist = 15f },
            new Part { bone = "head",        toward = "head_end",    parent = "spine_3",     radius = 0.12f,  mass = 4f,  swing = 35f, twist = 30f },
            new Part { bone = "arm_upper_L", toward = "arm_lower_L", parent = "spine_3",     radius = 0.06f,  mass = 2.5f, swing = 70f, twist = 40f },
            new Part { bone = "arm_lower_L", toward = "hand_L",      parent = "arm_upper_L", radius = 0.05f,  mass = 2f,  swing = 60f, twist = 20f },
            new Part { bone = "arm_upper_R", toward = "arm_lower_R", parent = "spine_3",     radius = 0.06f,  mass = 2.5f, swing = 70f, twist = 40f },
            new Part { bone = "arm_lower_R", toward = "hand_R",      parent = "arm_upper_R", radius = 0.05f,  mass = 2f,  swing = 60f, twist = 20f },
            new Part { bone = "leg_upper_L", toward = "leg_lower_L", parent = "pelvis",      radius = 0.085f, mass = 6f,  swing = 50f, twist = 20f },
            new Part { bone = "leg_lower_L", toward = "ankle_L",     parent = "leg_upper_L", radius = 0.065f, mass = 4f, swing = 60f, twist = 10f },
            new Part { bone = "leg_upper_R", toward = "leg_lower_R", parent = "pelvis",      radius = 0.085f, mass = 6f,  swing = 50f, twist = 20f },
            new Part { bone = "leg_lower_R", toward = "ankle_R",     parent = "leg_upper_R", radius = 0.065f, mass = 4f, swing = 60f, twist = 10f },
        };

        /// <summary>
        /// Returns true only when the full ragdoll was built. A null model, or one that already
        /// carries ShivRagdollSelfIgnore from an earlier call, returns false with nothing changed.
        /// </summary>
        public static bool Setup(GameObject model) {
            if (model == null || model.GetComponent<ShivRagdollSelfIgnore>() != null) {
                return false;
            }

            // Resolve every bone first; on any miss the model keeps whatever ragdoll it already had.
            var bones = new Dictionary<string, Transform>();
            foreach (var part in parts) {
                var bone = ShivModelBones.FindAnimated(model.transform, part.bone);
                var toward = ShivModelBones.FindAnimated(model.transform, part.toward);
                if (bone == null || toward == null) {
                    Debug.LogWarning("[Shiv Ragdoll] Bone " + (bone == null ? part.bone : part.toward) + " missing; no ragdoll.");
                    return false;
                }
                // Only the moving bone is kept here; its end bone is looked up again in the second
                // pass.
                bones[part.bone] = bone;
            }

            var material = CommandoRagdollMaterial();
            var created = new List<Transform>();

            // The table order matters here: each parent row comes before its children, so the
            // parent's rigidbody already exists when the child's joint fetches it with
            // GetComponent.
            foreach (var part in parts) {
                var bone = bones[part.bone];
                var toward = ShivModelBones.FindAnimated(model.transform, part.toward);
                bone.gameObject.layer = LayerIndex.ragdoll.intVal;

                // Kinematic while alive: the animator keeps driving, and the rigidbody exists so the
                // ragdoll system's per-bone rigidbody queries find something. A joint needs both ends to be rigidbodies.
                var body = bone.gameObject.AddComponent<Rigidbody>();
                body.mass = part.mass;
                body.isKinematic = true;
                body.solverIterations = 12;

                var capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                Fit(capsule, bone, toward.position, part.radius);
                capsule.sharedMaterial = material;
                // The collider starts disabled, and nothing in Setup turns it on.
                capsule.enabled = false;

                if (part.parent != null) {
                    var joint = bone.gameObject.AddComponent<CharacterJoint>();
                    joint.connectedBody = bones[part.parent].GetComponent<Rigidbody>();
                    // The joint's primary (twist) axis points from the bone to its end bone, in
                    // the bone's local space.
                    var axis = bone.InverseTransformPoint(toward.position).normalized;
                    joint.axis = axis;
                    // The swing axis is perpendicular to the twist axis. When the twist axis is
                    // within about 25 degrees of up (|dot| > 0.9), right is crossed instead, so
                    // the product cannot shrink toward zero. Example: axis (0,1,0) gives up ×
                    // right = (0,0,-1).
                    joint.swingAxis = Vector3.Cross(axis, Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
                    // Twist is symmetric, ±twist. Both swing limits share one value, so the cone
                    // is circular: the upper arm gets ±40° twist and a 70° swing cone.
                    joint.lowTwistLimit = new SoftJointLimit { limit = -part.twist };
                    joint.highTwistLimit = new SoftJointLimit { limit = part.twist };
                    joint.swing1Limit = new SoftJointLimit { limit = part.swing };
                    joint.swing2Limit = new SoftJointLimit { limit = part.swing };
                    // Projection snaps the child back once it drifts more than 0.02 units or 10
                    // degrees from what the joint allows.
                    joint.enableProjection = true;
                    joint.projectionDistance = 0.02f;
                    joint.projectionAngle = 10f;
                    joint.enablePreprocessing = false;
                }
                created.Add(bone);
            }

            var controller = model.GetComponent<RagdollController>();
            if (controller == null) {
                controller = model.AddComponent<RagdollController>();
            } else {
                // Henry's bones keep their colliders from editor setup; a kinematic rigidbody
                // anchored mid-torso swept through the walls when the ragdoll starts.
                RetireTemplateBones(controller, created);
            }
            // The controller's bone list is replaced outright, and its disable-on-ragdoll list is
            // emptied, so no behaviours are switched off by it.
            controller.bones = created.ToArray();
            controller.componentsToDisableOnRagdoll = new MonoBehaviour[0];
            model.AddComponent<ShivRagdollSelfIgnore>().bones = created.ToArray();
            return true;
        }

        // The template's bones that Shiv doesn't use keep their components but go inert:
        // colliders off, rigidbodies kinematic.
        private static void RetireTemplateBones(RagdollController controller, List<Transform> keep) {
            int retired = 0;
            if (controller.bones != null) {
                foreach (var bone in controller.bones) {
                    if (bone == null || keep.Contains(bone)) {
                        continue;
                    }
                    var oldCollider = bone.GetComponent<Collider>();
                    if (oldCollider != null) {
                        oldCollider.enabled = false;
                    }
                    var oldBody = bone.GetComponent<Rigidbody>();
                    if (oldBody != null) {
                        oldBody.isKinematic = true;
                    }
                    retired++;
                }
            }
            Debug.Log("[Shiv Ragdoll] Replaced the template ragdoll (" + retired + " Henry bones retired) with Shiv's " + keep.Count + " bones.");
        }

        // The capsule spans bone to child along whichever local axis dominates, centred halfway.
        private static void Fit(CapsuleCollider capsule, Transform bone, Vector3 childWorld, float radiusWorld) {
            var local = bone.InverseTransformPoint(childWorld);
            var scale = Mathf.Max(1e-6f, bone.lossyScale.x);
            var abs = new Vector3(Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
            capsule.direction = (abs.x >= abs.y && abs.x >= abs.z) ? 0 : (abs.y >= abs.z ? 1 : 2);
            var radius = radiusWorld / scale;
            capsule.radius = radius;
            capsule.height = local.magnitude + radius;
            capsule.center = local * 0.5f;
        }

        // The physic material of Commando's second ragdoll bone sets the limbs' slide.
        private static PhysicMaterial CommandoRagdollMaterial() {
            var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
            var controller = commando != null ? commando.GetComponentInChildren<RagdollController>() : null;
            var chest = controller != null && controller.bones.Length > 1 && controller.bones[1] != null ? controller.bones[1].GetComponent<Collider>() : null;
            return chest != null ? chest.sharedMaterial : null;
        }
    }
}
