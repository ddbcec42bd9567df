using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Keeps the reliquary hanging where it is authored: the skeleton's reliquary bones are held at
    // their rest pose relative to their parents after animation, so clips that key the relic
    // chain oddly cannot stretch it away from the hip. The relic effects that follow
    // reliquary_end read the pinned bone. Released while the body is dead, so the ragdoll moves
    // the relic freely.
    [DefaultExecutionOrder(-10)]
    public sealed class ShivRelicPin : MonoBehaviour
    {
        private const string relicBonePrefix = "reliquary";

        private CharacterBody body;
        private Transform[] bones = new Transform[0];
        private Vector3[] restPositions;
        private Quaternion[] restRotations;

        /// <summary>
        /// The rest pose is read in Start, before the animator's first evaluation, while the model
        /// still holds the prefab's authored pose.
        /// </summary>
        private void Start()
        {
            body = GetComponent<CharacterBody>();
            Transform model = body != null && body.modelLocator != null ? body.modelLocator.modelTransform : null;
            Transform skeleton = model != null ? model.Find(ShivModelBones.AnimatedSkeleton) : null;
            if (skeleton == null)
            {
                ShivDebug.Log("[Shiv Relic Pin] Animated skeleton not found; relic left to the animator.");
                enabled = false;
                return;
            }
            List<Transform> found = new List<Transform>();
            foreach (Transform bone in skeleton.GetComponentsInChildren<Transform>(true))
            {
                if (bone.name.StartsWith(relicBonePrefix)) found.Add(bone);
            }
            bones = found.ToArray();
            restPositions = new Vector3[bones.Length];
            restRotations = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                restPositions[i] = bones[i].localPosition;
                restRotations[i] = bones[i].localRotation;
            }
            ShivDebug.Log("[Shiv Relic Pin] Pinned " + bones.Length + " reliquary bone(s).");
        }

        private void LateUpdate()
        {
            if (body == null || (body.healthComponent != null && !body.healthComponent.alive)) return;
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                bones[i].localPosition = restPositions[i];
                bones[i].localRotation = restRotations[i];
            }
        }
    }
}
