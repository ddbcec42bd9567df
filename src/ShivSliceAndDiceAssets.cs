/*
 * Loads the Slice and Dice visuals from an asset bundle. A settings text asset is parsed, the dash
 * prefab is kept as a plain object, and four prefabs become networked effects, each tagged with a
 * receiver kind and a lifetime. The spawn helpers then place them. StartDash instantiates the dash
 * locally, while shadow beats, contacts and melee hits go through EffectManager with their delay
 * carried in genericFloat. The prefabs are loaded only after the settings text is found, so the
 * helpers' null checks on prefabs also stop them before they read settings.
 */
using System.Reflection;
using RoR2;
using ShivMod.Modules;
using ShivMod.Survivors.Shiv.Components;
using UnityEngine;
using UnityEngine.Networking;

namespace ShivMod.Survivors.Shiv
{
    public static class ShivSliceAndDiceAssets
    {
        public static GameObject dashPrefab, contactPrefab,
            echoContactPrefab, shadowPrefab, meleePrefab;
        public static ShivSliceAndDiceVisualSettings settings;

        public static void Init(AssetBundle bundle)
        {
            // A non-null settings value marks loading as done. A null bundle or a missing settings
            // asset leaves settings null, so a later call tries again.
            if (bundle == null || settings != null) return;
            TextAsset text = bundle.LoadAsset<TextAsset>("ShivSliceAndDiceGameSettings");
            if (text == null)
            {
                Debug.LogWarning("[Shiv Slice and Dice] Visual settings absent; retaining original effects.");
                return;
            }
            settings = ShivSliceAndDiceVisualSettings.Parse(text.text);
            // The dash is not registered as an effect; it is cloned directly by StartDash and only
            // has its layers set.
            dashPrefab = bundle.LoadAsset<GameObject>("ShivSliceAndDiceDashGame1");
            // The last argument is how many seconds each spawned effect lives before
            // DestroyOnTimer removes it.
            contactPrefab = Register(bundle, "ShivSliceAndDiceContactGame1", ShivSliceAndDiceEffectReceiver.Kind.Contact, 1.2f);
            echoContactPrefab = Register(bundle, "ShivSliceAndDiceEchoContactGame1", ShivSliceAndDiceEffectReceiver.Kind.Contact, 1.4f);
            shadowPrefab = Register(bundle, "ShivSliceAndDiceShadowGame1", ShivSliceAndDiceEffectReceiver.Kind.Shadow, 0.9f);
            meleePrefab = Register(bundle, "ShivSliceAndDiceMeleeGame1", ShivSliceAndDiceEffectReceiver.Kind.Melee, 0.9f);
            if (dashPrefab != null) SetLayers(dashPrefab);
            ShivDebug.Log("[Shiv Slice and Dice] Dash, six-pass no-sparks contacts, two fixed shadow beats and smooth melee loaded.");
        }

        private static void SetLayers(GameObject prefab)
        {
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerIndex.noCollision.intVal;
        }

        private static GameObject Register(AssetBundle bundle, string name, ShivSliceAndDiceEffectReceiver.Kind kind, float lifetime)
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(name);
            if (prefab == null) { Debug.LogError("[Shiv Slice and Dice] Missing " + name); return null; }
            SetLayers(prefab);
            prefab.AddComponent<NetworkIdentity>();
            // The prefab is changed in place: it gets a network identity, a self-destruct timer,
            // and a VFX priority of Always.
            prefab.AddComponent<DestroyOnTimer>().duration = lifetime;
            prefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Always;
            var effect = prefab.AddComponent<EffectComponent>();
            // The effect is placed only from the EffectData origin and rotation. It is not scaled,
            // and it is neither moved to nor parented under the referenced object.
            effect.applyScale = false;
            effect.effectIndex = EffectIndex.Invalid;
            effect.parentToReferencedTransform = false;
            effect.positionAtReferencedTransform = false;
            prefab.AddComponent<ShivSliceAndDiceEffectReceiver>().kind = kind;
            Content.CreateAndAddEffectDef(prefab);
            return prefab;
        }

        // The camera the game draws from: the main camera, or the scene camera
        // when none is tagged main.
        public static Camera ViewCamera()
        {
            if (Camera.main != null) return Camera.main;
            var sceneCamera = Object.FindObjectOfType<SceneCamera>();
            return sceneCamera == null ? null : sceneCamera.GetComponent<Camera>();
        }

        public static ShivSliceAndDiceDashDriver StartDash(CharacterBody body, Vector3 direction, float duration)
        {
            if (dashPrefab == null || body == null) return null;
            // Begin runs on a fresh clone each time, so two dashes in a row each get their own
            // driver.
            var driver = Object.Instantiate(dashPrefab).AddComponent<ShivSliceAndDiceDashDriver>();
            driver.Begin(body, direction, duration);
            return driver;
        }

        public static void SpawnShadowBeats(Vector3 from, Vector3 to, Vector3 direction,
            Vector3 bodyOffset = default(Vector3))
        {
            // No beats are spawned while ShivSliceAndDiceTrailGhost.Active is set.
            if (ShivSliceAndDiceTrailGhost.Active) return;
            GameObject prefab = shadowPrefab;
            if (prefab == null) return;
            // The facing is flattened onto the ground plane. A direction shorter than about 0.03
            // falls back to world forward.
            direction.y = 0f;
            Quaternion rotation = Util.QuaternionSafeLookRotation(direction.sqrMagnitude > 0.001f ? direction : Vector3.forward);
            foreach (int index in new [] { 0, 1 })
            {
                // One beat a quarter of the way along the path, one three quarters.
                Vector3 point = Vector3.Lerp(from, to, index == 0 ? .25f : .75f) + bodyOffset;
                // The last argument true sends the effect over the network, so every player sees
                // the beats.
                EffectManager.SpawnEffect(prefab, new EffectData {
                    origin = point, rotation = rotation, scale = 1f,
                    // Each beat waits its own delay from the visual settings.
                    genericFloat = index == 0 ? settings.firstShadowDelay : settings.secondShadowDelay }, true);
            }
        }

        public static void SpawnContact(GameObject target, Vector3 position, Vector3 direction, bool echo)
        {
            GameObject prefab = echo ? echoContactPrefab : contactPrefab;
            if (prefab == null) return;
            direction.y = 0f;
            // With position (5,1,0) and direction (3,0,4), the normalized direction is
            // (0.6,0,0.8), and the origin is set 0.42 back to (4.748,1,-0.336).
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
            direction.Normalize();
            var data = new EffectData {
                origin = position - direction * 0.42f,
                rotation = Util.QuaternionSafeLookRotation(direction), scale = 1f,
                genericFloat = echo ? settings.echoContactDelay : 0f };
            // The target is sent as a networked reference so the receiver on each client can find
            // the object that was hit.
            data.SetNetworkedObjectReference(target);
            // When the performance log is off, Time returns a nameless scope whose Dispose does
            // nothing, so the spawn is not timed.
            using (ShivPerf.Time("fx spawn")) EffectManager.SpawnEffect(prefab, data, true);
        }

        public static void SpawnMelee(GameObject target, Vector3 position, Quaternion rotation)
        {
            if (meleePrefab == null) return;
            var data = new EffectData { origin = position, rotation = rotation, scale = 1f };
            data.SetNetworkedObjectReference(target);
            // This uses the same "fx spawn" name as contacts, so both add to a single total in the
            // performance report.
            using (ShivPerf.Time("fx spawn")) EffectManager.SpawnEffect(meleePrefab, data, true);
        }
    }
}
