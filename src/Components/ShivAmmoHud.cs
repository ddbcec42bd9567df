/*
 * Draws the local player's ammo readout under the screen centre. Create looks for a HUD whose
 * target body owns the clip, then builds a holder under that HUD's main container. Build fills the
 * holder with the count digits, a dimmed max text, a hidden infinity image and a two-image reload
 * bar. LateUpdate polls the clip each frame and redraws text, colour and layout only when the ammo
 * count, the reload state or the infinite state differs from what it last showed. The bar's fill
 * width follows reload progress every frame, and the HUD destroys itself once its clip is gone.
 */
using System.IO;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShivMod.Survivors.Shiv.Components
{
    /// <summary>
    /// A count and a bar: the count in a number font, and the bar beneath it
    /// that fills while the clip reloads.
    /// </summary>
    public sealed class ShivAmmoHud : MonoBehaviour
    {
        /// <summary>
        /// Full width of both bar images; the fill's width is this times the reload progress, so
        /// progress 0.5 gives 22.
        /// </summary>
        const float barWidth = 44f;
        const float fontSize = 24f;
        /// <summary>
        /// Vertical offset of the holder from the container's centre; negative places it 79 units
        /// below.
        /// </summary>
        const float below = -79f;
        const float gap = 5f;

        ShivWeaponClip clip;
        ShivDeadlockDigits count;
        ShivDeadlockDigits max;
        Image infinite;
        Image barBack;
        Image barFill;
        /// <summary>
        /// Starts at -1, which the clip's count never reaches because Consume clamps at 0, so the
        /// first built LateUpdate always redraws.
        /// </summary>
        int shownAmmo = -1;
        bool shownReloading;
        bool shownInfinite;
        /// <summary>
        /// LateUpdate does nothing until Build has made every image.
        /// </summary>
        bool built;

        /// <summary>
        /// Built from clipSize, so a clip size of 10 gives "/ 10".
        /// </summary>
        static readonly string MaxText = "/ " + ShivWeaponClip.clipSize;

        public static ShivAmmoHud Create(ShivWeaponClip owner)
        {
            RectTransform hudRoot = null;
            // The loop never breaks, so if several HUDs target the body, the last one in the list
            // wins.
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                if (hud != null && owner != null && hud.targetBodyObject == owner.gameObject && hud.mainContainer != null)
                {
                    hudRoot = hud.mainContainer.transform as RectTransform;
                }
            }
            if (hudRoot == null)
            {
                // Returns null when no HUD targets the body yet; ShivWeaponClip.Update keeps
                // calling Create while its hud is null, so the readout appears once a HUD does.
                return null;
            }
            GameObject holder = new GameObject("Shiv ammo HUD", typeof(RectTransform));
            RectTransform root = holder.GetComponent<RectTransform>();
            root.SetParent(hudRoot, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(120f, 30f);
            root.anchoredPosition = new Vector2(0f, below);
            ShivAmmoHud ammoHud = holder.AddComponent<ShivAmmoHud>();
            ammoHud.clip = owner;
            ammoHud.Build(root);
            return ammoHud;
        }

        void Build(RectTransform rect)
        {
            count = ShivDeadlockDigits.Create(rect, "Count", fontSize, true, Color.white, 1f);
            max = ShivDeadlockDigits.Create(rect, "Max", fontSize, true, new Color(1f, 1f, 1f, 0.45f), 0f);
            max.SetText(MaxText);
            GameObject infGo = new GameObject("Infinite", typeof(RectTransform));
            infinite = infGo.AddComponent<Image>();
            infinite.rectTransform.SetParent(rect, false);
            infinite.rectTransform.sizeDelta = new Vector2(36f, 18.6f);
            infinite.sprite = ShivHudSprites.Load("shiv_hud_infinite.png");
            infinite.preserveAspect = true;
            infinite.raycastTarget = false;
            // A dark shadow keeps the symbol readable on a bright backdrop.
            infGo.AddComponent<Shadow>().effectColor = new Color(0f, 0f, 0f, 0.8f);
            infinite.enabled = false;
            // The back is made first, so the fill, a later sibling, draws on top of it.
            barBack = MakeBar(rect, new Color(0f, 0f, 0f, 0.6f));
            barFill = MakeBar(rect, Color.white);
            built = true;
        }

        void Centre(string current)
        {
            float countWidth = ShivDeadlockDigits.Measure(current, fontSize);
            float maxWidth = ShivDeadlockDigits.Measure(MaxText, fontSize);
            // Left edge of the whole count, gap and max span, chosen so the pair is centred on
            // zero; with widths 20 and 40 the total is 65, left is -32.5, count sits at -12.5 and
            // max at -7.5.
            float left = -(countWidth + gap + maxWidth) * 0.5f;
            count.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(left + countWidth, 0f);
            max.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(left + countWidth + gap, 0f);
        }

        static Image MakeBar(RectTransform parent, Color color)
        {
            GameObject go = new GameObject("Bar", typeof(RectTransform));
            Image image = go.AddComponent<Image>();
            image.rectTransform.SetParent(parent, false);
            image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // With a top-left pivot, growing sizeDelta.x extends the fill rightward from the bar's
            // left edge, which the -22 offset puts half a bar left of centre.
            image.rectTransform.pivot = new Vector2(0f, 1f);
            image.rectTransform.anchoredPosition = new Vector2(-barWidth * 0.5f, -14.4f);
            image.rectTransform.sizeDelta = new Vector2(barWidth, 3f);
            image.color = color;
            image.raycastTarget = false;
            image.enabled = false;
            return image;
        }

        void LateUpdate()
        {
            if (clip == null)
            {
                Destroy(gameObject);
                return;
            }
            if (!built)
            {
                return;
            }
            bool reloading = clip.Reloading;
            // A reload outranks sliding, so the count and bar show even mid-slide.
            bool inf = clip.Infinite && !reloading;
            if (clip.Ammo != shownAmmo || reloading != shownReloading || inf != shownInfinite)
            {
                shownAmmo = clip.Ammo;
                shownReloading = reloading;
                shownInfinite = inf;
                count.gameObject.SetActive(!inf);
                max.gameObject.SetActive(!inf);
                infinite.enabled = inf && infinite.sprite != null;
                // Red below the alt-fire cost of 4: 3 shots left shows red, while 4 shows white; a
                // reload then dims either colour to alpha 0.45.
                Color color = shownAmmo >= ShivWeaponClip.altFireCost ? Color.white : new Color(1f, 0.35f, 0.3f);
                color.a = reloading ? 0.45f : 1f;
                count.SetStyle(fontSize, color);
                count.SetText(shownAmmo.ToString());
                // Layout is redone because the count's width changes with its digits, for example
                // from 10 to 9.
                Centre(shownAmmo.ToString());
                barBack.enabled = barFill.enabled = reloading;
            }
            // Sits outside the change check so the fill grows on every frame of a reload.
            if (reloading)
            {
                barFill.rectTransform.sizeDelta = new Vector2(barWidth * clip.ReloadProgress, 3f);
            }
        }
    }
}
