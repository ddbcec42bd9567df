/*
 * Gives the body a fixed camera framing once a CameraTargetParams component is present. The first
 * LateUpdate that finds one copies the current camera parameters and replaces position, pivot
 * height, field of view, pitch limits and wall cushion with the static values. It pushes this as
 * an override with priority 1 that blends in over 0.35 seconds. The override is applied once per
 * instance and removed with a 0.2-second blend in OnDestroy.
 */
using RoR2;
using RoR2.Audio;
using HG.BlendableTypes;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public class ShivCameraController : MonoBehaviour
    {
        /// <summary>
        /// The tuning values are static, so they are shared by every instance. Changing them
        /// affects only overrides applied after the change.
        /// </summary>
        public static float shoulderOffset = 1.25f;
        public static float cameraHeight = 1.2f;
        public static float cameraDistance = -9.5f;
        public static float pivotVerticalOffset = 1.2f;
        public static float cameraFov = 72f;
        public static float minimumPitch = -80f;
        public static float maximumPitch = 80f;
        public static float wallCushion = 0.15f;
        public static float transitionDuration = 0.35f;

        private CameraTargetParams cameraTargetParams;
        private CameraTargetParams.CameraParamsOverrideHandle cameraOverrideHandle;
        private bool cameraApplied;

        private void Start()
        {
            cameraTargetParams = GetComponent<CameraTargetParams>();
        }

        private void LateUpdate()
        {
            // After the override is added, this flag stops LateUpdate from adding it again.
            if (cameraApplied)
            {
                return;
            }

            if (cameraTargetParams == null)
            {
                // The lookup is retried here because CameraTargetParams may not have been found in
                // Start.
                cameraTargetParams = GetComponent<CameraTargetParams>();
                if (cameraTargetParams == null)
                {
                    return;
                }
            }

            ApplyShivCamera();
        }

        private void ApplyShivCamera()
        {
            // Starting from the current parameters keeps any field not set below at its present
            // value.
            CharacterCameraParamsData cameraData = cameraTargetParams.currentCameraParamsData;

            // The three static values fill the x, y and z of idealLocalCameraPos.
            cameraData.idealLocalCameraPos = new Vector3(
                shoulderOffset,
                cameraHeight,
                cameraDistance
            );
            cameraData.pivotVerticalOffset = pivotVerticalOffset;
            cameraData.fov = cameraFov;
            cameraData.minPitch = minimumPitch;
            cameraData.maxPitch = maximumPitch;
            cameraData.wallCushion = wallCushion;

            CameraTargetParams.CameraParamsOverrideRequest request =
                new CameraTargetParams.CameraParamsOverrideRequest
                {
                    cameraParamsData = cameraData,
                    priority = 1.0f
                };

            cameraOverrideHandle = cameraTargetParams.AddParamsOverride(
                request,
                transitionDuration
            );

            cameraApplied = true;
        }

        private void OnDestroy()
        {
            // Removal requires a valid handle, so an override that was never added is not removed.
            if (cameraApplied && cameraTargetParams != null && cameraOverrideHandle.isValid)
            {
                cameraTargetParams.RemoveParamsOverride(
                    cameraOverrideHandle,
                    0.2f
                );
            }
        }
    }
}
