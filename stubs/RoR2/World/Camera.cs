// Stand-in for the host game's camera rig and camera parameters (RoR2 CameraRigController, CameraTargetParams): plain replacement so ShivMod runs here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG.BlendableTypes;
using UnityEngine;

namespace RoR2
{
    public partial struct CharacterCameraParamsData
    {
        public BlendableFloat minPitch;
        public BlendableFloat maxPitch;
        public BlendableFloat wallCushion;
        public BlendableFloat pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableFloat fov;
        public BlendableBool isFirstPerson;

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData
        {
            minPitch = -70f, maxPitch = 70f, wallCushion = 0.1f, pivotVerticalOffset = 1.6f,
            idealLocalCameraPos = new Vector3(0f, 0f, -12f), fov = 60f, isFirstPerson = false
        };

        // Moves dest toward src by t, field by field, each weighted by src's alpha (alpha 0: not set).
        public static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float t)
        {
            BlendF(src.minPitch, ref dest.minPitch, t);
            BlendF(src.maxPitch, ref dest.maxPitch, t);
            BlendF(src.wallCushion, ref dest.wallCushion, t);
            BlendF(src.pivotVerticalOffset, ref dest.pivotVerticalOffset, t);
            BlendF(src.fov, ref dest.fov, t);
            float v = t * src.idealLocalCameraPos.alpha;
            if (v > 0f)
            {
                dest.idealLocalCameraPos.value = Vector3.Lerp(dest.idealLocalCameraPos.value, src.idealLocalCameraPos.value, v);
                dest.idealLocalCameraPos.alpha = Mathf.Max(dest.idealLocalCameraPos.alpha, src.idealLocalCameraPos.alpha);
            }
            float b = t * src.isFirstPerson.alpha;
            if (b > 0f)
            {
                if (b >= 0.5f) dest.isFirstPerson.value = src.isFirstPerson.value;
                dest.isFirstPerson.alpha = Mathf.Max(dest.isFirstPerson.alpha, src.isFirstPerson.alpha);
            }
        }

        static void BlendF(BlendableFloat src, ref BlendableFloat dest, float t)
        {
            float w = t * src.alpha;
            if (w <= 0f) return;
            dest.value = Mathf.Lerp(dest.value, src.value, w);
            dest.alpha = Mathf.Max(dest.alpha, src.alpha);
        }
    }

    public partial class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    // A body's camera parameters: its base params, blended with the overrides by priority.
    public partial class CameraTargetParams : MonoBehaviour
    {
        public partial struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        // One active override; alpha runs 0 -> 1 over the blend-in and back to 0 on removal.
        public partial class CameraParamsOverride
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
            public float alpha;
            public float blendRate;
            public bool removing;
            public override string ToString() => "priority " + priority + " alpha " + alpha + (removing ? " (removing)" : "");
        }

        public partial struct CameraParamsOverrideHandle
        {
            public object target;
            public bool isValid => target != null;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        /// <summary>
        /// recoil is stored but never read here, so it does not move the aim, unlike the game,
        /// where recoil on a body's camera parameters kicks the camera.
        /// </summary>
        public Vector2 recoil;
        public readonly List<CameraParamsOverride> cameraParamsOverrides = new List<CameraParamsOverride>();

        public CharacterCameraParamsData currentCameraParamsData
        {
            get
            {
                CharacterCameraParamsData data = cameraParams != null ? cameraParams.data : CharacterCameraParamsData.basic;
                foreach (var o in cameraParamsOverrides)
                    if (o.alpha > 0f) CharacterCameraParamsData.Blend(o.cameraParamsData, ref data, o.alpha);
                return data;
            }
        }

        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration = 0.2f)
        {
            var entry = new CameraParamsOverride
            {
                cameraParamsData = request.cameraParamsData,
                priority = request.priority,
                alpha = transitionDuration > 0f ? 0f : 1f,
                blendRate = transitionDuration > 0f ? 1f / transitionDuration : float.PositiveInfinity
            };
            int at = cameraParamsOverrides.FindIndex(o => o.priority > entry.priority);
            if (at < 0) cameraParamsOverrides.Add(entry); else cameraParamsOverrides.Insert(at, entry);
            return new CameraParamsOverrideHandle { target = entry };
        }

        public CameraParamsOverrideHandle RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration = 0.2f)
        {
            var entry = handle.target as CameraParamsOverride;
            if (entry == null || !cameraParamsOverrides.Contains(entry)) return default;
            if (transitionDuration <= 0f) cameraParamsOverrides.Remove(entry);
            else { entry.removing = true; entry.blendRate = 1f / transitionDuration; }
            return default;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            for (int i = cameraParamsOverrides.Count - 1; i >= 0; i--)
            {
                var o = cameraParamsOverrides[i];
                if (o.removing)
                {
                    o.alpha -= o.blendRate * dt;
                    if (o.alpha <= 0f) cameraParamsOverrides.RemoveAt(i);
                }
                else if (o.alpha < 1f) o.alpha = Mathf.Min(1f, o.alpha + o.blendRate * dt);
            }
        }
    }

    // Marks the scene's camera and links it to its rig.
    public partial class SceneCamera : MonoBehaviour
    {
        public Camera camera;
        public CameraRigController cameraRigController;
        void Awake() { if (camera == null) camera = GetComponent<Camera>(); }
    }

    // The camera that follows a target body; its pitch and yaw are the player's aim.
    public partial class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instancesList = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instancesList.AsReadOnly();
        static CameraRigController() { StubEngine.OnReset += () => instancesList.Clear(); }

        public Camera sceneCam;
        public LocalUser localUserViewer;
        public UI.HUD hud;
        public float pitch;
        public float yaw;
        GameObject _target;
        CharacterBody _targetBody;
        CameraTargetParams _targetParams;

        public GameObject target
        {
            get => _target;
            set
            {
                _target = value;
                _targetBody = value != null ? value.GetComponent<CharacterBody>() : null;
                _targetParams = value != null ? value.GetComponent<CameraTargetParams>() : null;
            }
        }
        public Quaternion aimRotation => Quaternion.Euler(pitch, yaw, 0f);
        public Vector3 aimDirection => aimRotation * Vector3.forward;

        // Points the aim along a world direction.
        public void SetAim(Vector3 direction)
        {
            if (direction.sqrMagnitude < 1e-8f) return;
            direction = direction.normalized;
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            pitch = -Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        void Update()
        {
            if (_target == null && localUserViewer != null && localUserViewer.cachedBody != null)
                target = localUserViewer.cachedBody.gameObject;
        }

        // Places the camera behind the target by the blended parameters.
        void LateUpdate()
        {
            if (_target == null || sceneCam == null) return;
            CharacterCameraParamsData data = _targetParams != null ? _targetParams.currentCameraParamsData : CharacterCameraParamsData.basic;
            pitch = Mathf.Clamp(pitch, data.minPitch.value, data.maxPitch.value);
            Transform pivotSource = _targetParams != null && _targetParams.cameraPivotTransform != null ? _targetParams.cameraPivotTransform : _target.transform;
            Vector3 pivot = pivotSource.position + Vector3.up * data.pivotVerticalOffset.value;
            Quaternion rotation = aimRotation;
            sceneCam.transform.rotation = rotation;
            // wallCushion is never read, so the camera sits at the full ideal offset even inside
            // walls, unlike the game's rig, which pulls the camera in toward the pivot when
            // geometry is in the way.
            sceneCam.transform.position = data.isFirstPerson.value ? pivot : pivot + rotation * data.idealLocalCameraPos.value;
            sceneCam.fieldOfView = data.fov.value;
        }
    }
}
