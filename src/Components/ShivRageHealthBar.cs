using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components
{
    public static class ShivRageHealthBar
    {
        // The shared health bar hook adds this overlay beside the Bloodletting one; it installs
        // itself only once.
        public static void Init()
        {
            ShivHealthBarOverlays.Init();
        }
    }

    /// <summary>
    /// Draws the Rage meter as a thin strip along the bottom of the stock health bar, filled from
    /// the left; at full Rage it pulses.
    /// </summary>
    public class ShivRageHealthBarOverlay : MonoBehaviour
    {
        private static readonly Color rageColor = new Color(1f, 0.2f, 0.25f, 0.95f);
        private static readonly Color fullRageColor = new Color(1f, 0.75f, 0.8f, 1f);
        /// <summary>
        /// Share of the bar's height the strip takes, from the bottom edge.
        /// </summary>
        private const float stripHeight = 0.25f;
        private const float pulseHz = 1.6f;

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
            HealthComponent hc = healthBar != null ? healthBar.source : null;
            ShivRageController rage = hc != null ? hc.GetComponent<ShivRageController>() : null;
            float fraction = rage != null ? Mathf.Clamp01(rage.RageFraction) : 0f;
            if (fraction <= 0f)
            {
                HideOverlay();
                return;
            }

            EnsureOverlay();
            if (overlayObject == null)
            {
                return;
            }

            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = new Vector2(fraction, stripHeight);
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.PI * 2f * pulseHz);
            overlayImage.color = rage.IsEnraged ? Color.Lerp(rageColor, fullRageColor, pulse) : rageColor;
            overlayObject.SetActive(true);
            // Kept last so the strip draws over the bar pieces and the deferred-damage segment.
            overlayRect.SetAsLastSibling();
        }

        private void EnsureOverlay()
        {
            if (overlayObject != null || healthBar == null || healthBar.barContainer == null)
            {
                return;
            }

            // Parented to barContainer, so anchors from 0 to 1 map onto the bar.
            overlayObject = new GameObject("ShivRageMeterStrip", typeof(RectTransform), typeof(Image));
            overlayRect = overlayObject.GetComponent<RectTransform>();
            overlayImage = overlayObject.GetComponent<Image>();
            overlayRect.SetParent(healthBar.barContainer, false);
            overlayRect.localScale = Vector3.one;
            overlayRect.pivot = new Vector2(0f, 0f);
            overlayImage.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, Texture2D.whiteTexture.width, Texture2D.whiteTexture.height), new Vector2(0.5f, 0.5f));
            overlayImage.type = Image.Type.Simple;
            overlayImage.color = rageColor;
            // Display only, so the strip never blocks pointer input.
            overlayImage.raycastTarget = false;
        }

        private void OnDisable()
        {
            HideOverlay();
        }

        private void OnDestroy()
        {
            if (overlayObject != null)
            {
                Destroy(overlayObject);
                overlayObject = null;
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
