/*
 * Draws a one-second miss effect along a straight line from a start point to an end point, plus a
 * flat mark on the ground below the end. Spawn skips very short lines, raycasts down from the end
 * to find the ground, and stores the endpoints. Build creates a ribbon for each material that
 * loads. LateUpdate redraws everything each frame: a beam that exists only for the first 0.75 s, a
 * thin core and a wider glow that fade out over the final quarter second, and the ground quad. The
 * host destroys itself at age 1 s.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components
{
    public sealed class ShivKbMissFx : MonoBehaviour
    {
        private static readonly float[] beamRadiusOverAge = { 0f, 1f, 0.121f, 1f, 0.814f, 0.217f, 0.928f, 0.125f, 1f, 0.125f };
        private static readonly float[] alongAlpha = { 0f, 0f, 0.075f, 0f, 0.613f, 1f, 1f, 1f };
        private static readonly float[] thinAlong = { 0.017f, 0.2f, 0.249f, 1f, 0.887f, 1f, 1f, 0.2f };
        private static readonly float[] ringAlpha = { 0f, 1f, 0.16f, 1f, 0.805f, 0.105f, 1f, 0f };
        private const int count = 30;
        private readonly List<Vector3> points = new List<Vector3>();
        private readonly List<float> widths = new List<float>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<Vector3> sides = new List<Vector3>();
        private ShivKbRibbon beam;
        private ShivKbRibbon thin;
        private ShivKbRibbon glow;
        private ShivKbRibbon ground;
        private Vector3 start;
        private Vector3 end;
        private Vector3 groundPoint;
        private Vector3 groundNormal;
        private float age;

        public static void Spawn(Vector3 from, Vector3 to)
        {
            // Lines shorter than 0.5 units (squared length 0.25) spawn nothing.
            if ((to - from).sqrMagnitude < 0.25f) return;
            var host = new GameObject("Shiv Killing Blow miss");
            host.transform.position = to;
            var fx = host.AddComponent<ShivKbMissFx>();
            fx.start = from;
            fx.end = to;
            // The ray starts 0.5 units above the end point and reaches 7.0024 units down, testing
            // only world geometry and ignoring triggers; on a miss, the end point and world up are
            // used.
            bool grounded = Physics.Raycast(to + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 7.0024f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // The hit point is lifted 0.05 units along the surface normal so the quad sits just
            // off the surface.
            fx.groundPoint = grounded ? hit.point + hit.normal * 0.05f : to;
            fx.groundNormal = grounded ? hit.normal : Vector3.up;
            fx.Build();
        }

        private void Build()
        {
            var white = ShivKbFx.Material("shiv_kb_beam_hotwhite.png", true, 1f);
            // The same texture at a higher brightness; the beam and the glow share the plain one.
            var brightWhite = ShivKbFx.Material("shiv_kb_beam_hotwhite.png", true, 4.8f);
            var groundMat = ShivKbFx.Material("shiv_kb_ground_ring.png", true, 1f);
            if (white != null)
            {
                beam = new ShivKbRibbon(transform, "Beam", white);
                glow = new ShivKbRibbon(transform, "Thin glow", white);
            }
            if (brightWhite != null) thin = new ShivKbRibbon(transform, "Thin", brightWhite);
            if (groundMat != null) ground = new ShivKbRibbon(transform, "Ground ring", groundMat);
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            if (age >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // The beam's timeline is normalised to 0.75 s, so the beam is cleared once t reaches
            // 1.
            float t = age / 0.75f;
            if (beam != null)
            {
                if (t < 1f) Path(beam, ShivKbFx.Rgb(255f, 0f, 0f, 1f), ShivKbFx.Rgb(109f, 101f, 101f, 1f), t, 0.1524f * ShivKbFx.Curve(beamRadiusOverAge, t), alongAlpha, 50f);
                else beam.Clear();
            }
            // The fade holds at 1 until age 0.75 and then falls linearly to 0 at age 1, e.g. age
            // 0.875 gives 0.5.
            if (thin != null) Path(thin, ShivKbFx.Rgb(245f, 49f, 35f, 1f), ShivKbFx.Rgb(99f, 96f, 95f, 1f), age, 0.0762f, thinAlong, 1000f, Mathf.Clamp01((1f - age) / 0.25f));
            if (glow != null) Path(glow, ShivKbFx.Rgb(75f, 29f, 29f, 1f), ShivKbFx.Rgb(75f, 29f, 29f, 1f), age, 0.3048f, thinAlong, 500f, Mathf.Clamp01((1f - age) / 0.25f));
            if (ground != null) Ground();
        }

        private void Path(ShivKbRibbon ribbon, Color from, Color to, float t, float width, float[] along, float worldSize, float fade = 1f)
        {
            points.Clear();
            widths.Clear();
            colors.Clear();
            // The colour stays at from until t reaches 0.5 and becomes to at t = 1; the thin and
            // glow ribbons pass age as t.
            Color c = Color.Lerp(from, to, Mathf.Clamp01((t - 0.5f) / 0.5f));
            for (int i = 0; i < count; i++)
            {
                float u = i / (float)(count - 1);
                points.Add(Vector3.Lerp(start, end, u));
                widths.Add(width);
                Color color = c;
                // Alpha comes only from the along curve and the fade; the alpha of the from and to
                // colours is ignored.
                color.a = ShivKbFx.Curve(along, u) * fade;
                colors.Add(color);
            }
            // worldSize is multiplied by ShivKbFx.Unit here, so callers pass it in the same units
            // as other ShivKbFx sizes.
            ribbon.Build(points, widths, colors, worldSize * ShivKbFx.Unit, 0f, null);
        }

        private void Ground()
        {
            float radius = 1.016f;
            // The shot direction is flattened onto the ground so the quad lines up with it; a shot
            // along the normal falls back to world forward projected onto the ground.
            Vector3 path = Vector3.ProjectOnPlane(end - start, groundNormal);
            if (path.sqrMagnitude < 0.0001f) path = Vector3.ProjectOnPlane(Vector3.forward, groundNormal);
            path.Normalize();
            // Side lies in the ground plane at right angles to the path; two points 2.032 apart
            // with a width of 2.032 make a square centred on groundPoint.
            Vector3 side = Vector3.Cross(groundNormal, path);
            points.Clear();
            widths.Clear();
            colors.Clear();
            sides.Clear();
            Color c = Color.Lerp(ShivKbFx.Rgb(255f, 0f, 0f, 1f), ShivKbFx.Rgb(109f, 101f, 101f, 1f), Mathf.Clamp01((age - 0.5f) / 0.5f));
            // Ring alpha is sampled directly at age, which stays below 1 while the host lives.
            c.a = ShivKbFx.Curve(ringAlpha, age);
            points.Add(groundPoint - path * radius);
            points.Add(groundPoint + path * radius);
            widths.Add(radius * 2f);
            widths.Add(radius * 2f);
            colors.Add(c);
            colors.Add(c);
            sides.Add(side);
            sides.Add(side);
            // This is the only ribbon call here that passes explicit side directions, used to lay
            // the quad flat on the ground.
            ground.Build(points, widths, colors, radius * 2f, 0f, sides);
        }

        private void OnDestroy()
        {
            if (beam != null) beam.Destroy();
            if (thin != null) thin.Destroy();
            if (glow != null) glow.Destroy();
            if (ground != null) ground.Destroy();
        }
    }
}
