using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    // Makes the survivor's body model vanish while the character model is invisible, by forcing its renderers off,
    // and hands them back once it is visible again.
    public class ShivModelVisibility : MonoBehaviour
    {
        private CharacterModel model;
        private CharacterBody body;
        private readonly List<Renderer> hidden = new List<Renderer>();

        private void LateUpdate()
        {
            if (model == null)
            {
                // The model is looked up lazily every frame until found, since the model transform
                // may not exist yet.
                if (body == null) body = GetComponent<CharacterBody>();
                Transform modelTransform = body != null && body.modelLocator != null ? body.modelLocator.modelTransform : null;
                if (modelTransform == null) return;
                model = modelTransform.GetComponent<CharacterModel>();
                if (model == null) return;
            }
            if (model.visibility == VisibilityLevel.Invisible)
            {
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
                {
                    // Renderers already forced off are left out of the list, so Restore never
                    // turns on one that something else hid.
                    if (renderer != null && !renderer.forceRenderingOff)
                    {
                        renderer.forceRenderingOff = true;
                        hidden.Add(renderer);
                    }
                }
                return;
            }
            if (hidden.Count > 0)
            {
                Restore();
            }
        }

        private void Restore()
        {
            foreach (Renderer renderer in hidden)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = false;
                }
            }
            hidden.Clear();
        }

        /// <summary>
        /// Also restores on disable, so renderers aren't left hidden if this component stops
        /// running.
        /// </summary>
        private void OnDisable() => Restore();
    }
}
