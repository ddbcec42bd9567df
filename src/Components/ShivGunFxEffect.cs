using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // plays the tracer or impact described by the EffectData, then removes itself
    public sealed class ShivGunFxEffect : MonoBehaviour
    {
        public bool tracer, alt; // tracer or impact

        EffectComponent effect;

        void Update()
        {
            // The component is looked up lazily and cached, since EffectData may arrive after
            // Awake.
            if (effect == null) effect = GetComponent<EffectComponent>();
            // This waits each frame until the effect system has filled in the data.
            if (effect == null || effect.effectData == null) return;

            var data = effect.effectData;
            // For tracers, data.start is the muzzle and data.origin is the hit point.
            if (tracer) ShivGunFx.Tracer(data.start, data.origin, alt);
            else ShivGunFx.Impact(data.origin, data.rotation * Vector3.forward);
            // Everything is played through ShivGunFx in a single frame, so the carrier object is
            // not needed afterwards.
            Destroy(gameObject);
        }
    }
}
