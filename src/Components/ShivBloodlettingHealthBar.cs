/*
 * Draws a red segment on a HealthBar to show the part of current health that a
 * ShivBloodlettingController still has pending. The static Init passes once to
 * ShivHealthBarOverlays.Init. Each overlay component reads CurrentDeferredDamage during
 * LateUpdate, so it works on clients through the buff-based sync. On first use it builds a child
 * Image under the bar container, styled like the bar's own element prefab. It hides that image
 * whenever there is no controller or no pending damage, and destroys it along with itself.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components
{
    public static class ShivBloodlettingHealthBar
    {
        /// <summary>
        /// Static flag, so ShivHealthBarOverlays.Init is reached once per process.
        /// </summary>
        private static bool hooksInstalled = false;

        public static void Init()
        {
            if (hooksInstalled)
            {
                return;
            }

            hooksInstalled = true;
            ShivHealthBarOverlays.Init();
        }
    }

    public class ShivBloodlettingHealthBarOverlay : MonoBehaviour
    {
        /// <summary>
        /// Red with 0.95 alpha. It is reapplied on every frame the segment is shown.
        /// </summary>
        private static readonly Color deferredColor = new Color(0.72f, 0.04f, 0.06f, 0.95f);

        private HealthBar healthBar;
        private GameObject overlayObject;
        private RectTransform overlayRect;
        private Image overlayImage;

        private void Awake()
        {
            healthBar = GetComponent<HealthBar>();
        }

        private void LateUpdate()
        {
            if (healthBar == null)
            {
                return;
            }

            HealthComponent hc = healthBar.source;
            if (hc == null || hc.body == null)
            {
                HideOverlay();
                return;
            }

            ShivBloodlettingController controller = hc.GetComponent<ShivBloodlettingController>();
            if (controller == null)
            {
                HideOverlay();
                return;
            }

            float deferred = controller.CurrentDeferredDamage;
            if (deferred <= 0.01f)
            {
                HideOverlay();
                return;
            }

            // The overlay is created only when there is pending damage to show. If the bar
            // container is missing, creation fails and this frame draws nothing.
            EnsureOverlay();
            if (overlayObject == null || overlayRect == null || overlayImage == null)
            {
                return;
            }

            float fullHealth = hc.fullHealth;
            if (fullHealth <= 0f)
            {
                return;
            }

            float currentHealth = Mathf.Clamp(hc.health, 0f, fullHealth);
            // Pending damage is clamped to current health, so the segment stays within the filled
            // part of the bar.
            float deferredDamage = Mathf.Clamp(deferred, 0f, currentHealth);
            // The segment covers the last stretch of current health. Example: full 200, health
            // 120, pending 50 gives anchors from 70/200 = 0.35 to 120/200 = 0.6.
            float deferredStart = Mathf.Clamp01((currentHealth - deferredDamage) / fullHealth);
            float deferredEnd = Mathf.Clamp01(currentHealth / fullHealth);

            overlayRect.anchorMin = new Vector2(deferredStart, 0f);
            overlayRect.anchorMax = new Vector2(deferredEnd, 1f);
            overlayRect.pivot = new Vector2(0.5f, 0.5f);
            overlayRect.anchoredPosition = Vector2.zero;
            // Offsets are zeroed so the rect matches its anchors exactly.
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            overlayRect.localScale = Vector3.one;
            overlayImage.color = deferredColor;
            // A zero-width span leaves the object active but draws no image.
            overlayImage.enabled = deferredEnd > deferredStart;
            overlayObject.SetActive(true);
            // Moved last on every frame so the segment draws above bar elements that may be added
            // or reordered.
            overlayRect.SetAsLastSibling();
        }

        private void EnsureOverlay()
        {
            if (overlayObject != null && overlayRect != null && overlayImage != null)
            {
                return;
            }

            if (healthBar == null)
            {
                return;
            }

            RectTransform baseRect = healthBar.barContainer;
            if (baseRect == null)
            {
                return;
            }

            // A GameObject created with RectTransform and Image already has both components, so
            // the two GetComponent calls cannot return null.
            overlayObject = new GameObject("ShivBloodlettingDeferredSegment", typeof(RectTransform), typeof(Image));
            overlayRect = overlayObject.GetComponent<RectTransform>();
            overlayImage = overlayObject.GetComponent<Image>();

            overlayRect.SetParent(baseRect, false);
            overlayRect.localPosition = Vector3.zero;
            overlayRect.localRotation = Quaternion.identity;
            overlayRect.localScale = Vector3.one;

            Image prefabImage = null;
            if (healthBar.barAllocator != null && healthBar.barAllocator.elementPrefab != null)
            {
                prefabImage = healthBar.barAllocator.elementPrefab.GetComponent<Image>();
            }

            if (prefabImage != null)
            {
                overlayImage.sprite = prefabImage.sprite;
                overlayImage.material = prefabImage.material;
                overlayImage.type = prefabImage.type;
                overlayImage.preserveAspect = prefabImage.preserveAspect;
                overlayImage.fillCenter = prefabImage.fillCenter;
            }

            // If the prefab gave no sprite, a sprite is made from Unity's white texture, so the
            // tint color shows as a solid fill.
            if (overlayImage.sprite == null)
            {
                overlayImage.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), new Vector2(0.5f, 0.5f));
                overlayImage.type = Image.Type.Simple;
            }

            overlayImage.color = deferredColor;
            // With raycastTarget off, the segment does not catch pointer events meant for the UI
            // underneath.
            overlayImage.raycastTarget = false;
            overlayRect.SetAsLastSibling();
        }

        private void OnDisable()
        {
            HideOverlay();
        }

        /// <summary>
        /// The overlay is a separate child object, so it is destroyed explicitly along with this
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            if (overlayObject != null)
            {
                Destroy(overlayObject);
                overlayObject = null;
                overlayRect = null;
                overlayImage = null;
            }
        }

        private void HideOverlay()
        {
            if (overlayObject != null)
            {
                overlayObject.SetActive(false);
            }
        }
    }
}
