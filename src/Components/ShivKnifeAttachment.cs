/*
 * Pins a thrown knife to the transform it hit. Initialize stores the hit point, the surface normal
 * and a facing rotation in the target's local space, so the knife follows the target as it moves
 * and turns. Place re-applies that pose from Initialize, from Start and from every LateUpdate,
 * offsetting the knife along the normal. After two seconds it shrinks to nothing over 0.2 seconds
 * and destroys itself; it goes sooner if the target is destroyed or inactive. With blood on, Start
 * hands the detached blood child to ShivDetachedParticles; with blood off, the named blood and
 * glow children are switched off. Initialize must run before Start, or the knife removes itself.
 */
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public sealed class ShivKnifeAttachment : MonoBehaviour
    {
        private Transform anchor;
        private Vector3 localPoint;
        private Vector3 localNormal;
        private Quaternion localRotation;
        private float attachedAt;
        private bool initialized;
        private bool blood;

        public void Initialize(Transform target, Vector3 point, Vector3 normal, bool showBlood)
        {
            anchor = target;
            localPoint = target.InverseTransformPoint(point);
            localNormal = Quaternion.Inverse(target.rotation) * normal;
            Vector3 forward = -normal;
            // When the normal is nearly vertical (|dot| > 0.98), Vector3.up would be almost
            // parallel to forward and give LookRotation no usable up hint, so right is used
            // instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.98f ? Vector3.right : Vector3.up;
            localRotation = Quaternion.Inverse(target.rotation) * Quaternion.LookRotation(forward, up);
            attachedAt = Time.time;
            initialized = true;
            blood = showBlood;
            if (!blood)
            {
                // Without blood the halo + red core make the whole tool glow,
                // which is what blood=off was meant to remove.
                string[] bloodParts = { "V69_StuckBlood_DetachedCarrier", "V69_StuckFlash_Halo", "V69_StuckFlash_Core" };
                foreach (string part in bloodParts)
                {
                    Transform child = transform.Find(part);
                    if (child != null)
                    {
                        child.gameObject.SetActive(false);
                    }
                }
            }
            Place(1f);
        }

        private void Start()
        {
            if (!initialized || anchor == null)
            {
                Destroy(gameObject);
                return;
            }
            Place(1f);
            Transform detachedCarrier = transform.Find("V69_StuckBlood_DetachedCarrier");
            if (blood && detachedCarrier != null)
            {
                gameObject.AddComponent<ShivDetachedParticles>().Begin(detachedCarrier.gameObject);
            }
        }

        private void LateUpdate()
        {
            if (!initialized)
            {
                return;
            }
            if (anchor == null || !anchor.gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }
            const float feedbackDuration = 2f;
            const float returnDuration = 0.2f;
            // At 2.1 s after attaching, progress is (2.1 - 2) / 0.2 = 0.5, giving scale 0.5; at
            // 2.2 s the scale reaches 0 and the knife is destroyed.
            float shrinkProgress = Mathf.Clamp01((Time.time - attachedAt - feedbackDuration) / returnDuration);
            float scale = 1f - shrinkProgress;
            if (scale <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            Place(scale);
        }

        private void Place(float scale)
        {
            // The 0.23 offset along the normal shrinks with the scale, so the knife closes in on
            // the hit point as it fades.
            transform.position = anchor.TransformPoint(localPoint) + (anchor.rotation * localNormal).normalized * 0.23f * scale;
            transform.rotation = anchor.rotation * localRotation;
            transform.localScale = Vector3.one * scale;
        }
    }
}
