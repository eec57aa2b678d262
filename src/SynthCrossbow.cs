/*
 * Builds a crossbow model under a given parent from SynthGeometry primitives plus two local mesh
 * builders. Prism extrudes an octagon through rings of varying size, and Ribbon sweeps a flat
 * rectangle along a path. The three materials are created on first use and cached in statics, so
 * every crossbow shares them. Side parts are mirrored by looping over -1 and 1, and the root
 * transform is returned.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SynthSurvivor {
    public static class SynthCrossbow {
        static Material bodyMaterial, metalMaterial, accentMaterial;
        /// <summary>
        /// ?? creates the material only while the cached field is still null.
        /// </summary>
        static Material Body() {
            return bodyMaterial ?? (bodyMaterial = SynthGeometry.Mat("SynthCompoundBody", new Color(.1f, .115f, .125f), false, .55f));
        }
        static Material Metal() {
            return metalMaterial ?? (metalMaterial = SynthGeometry.Mat("SynthIconSilver", new Color(.76f, .79f, .81f), false, .85f));
        }
        static Material Accent() {
            return accentMaterial ?? (accentMaterial = SynthGeometry.Mat("SynthIconBurgundy", new Color(.38f, .055f, .085f), false, .4f));
        }
        public static Transform Build(Transform parent, string name) {
            Transform bow = SynthGeometry.Root(parent, name, Vector3.zero, Quaternion.identity);
            Material body = Body(), metal = Metal(), accent = Accent();
            SynthGeometry.Loft(bow, "LeatherGrip", new[] { new Vector3(0, -.145f, .005f), new Vector3(0, -.085f, .025f), new Vector3(0, -.015f, .045f) }, new[] { new Vector2(.025f, .025f), new Vector2(.023f, .022f), new Vector2(.028f, .027f) }, 10, accent, false);
            // Five wraps are spaced 0.021 apart in height and 0.005 forward, following the grip's
            // slope.
            for (int i = 0; i < 5; ++i)
                SynthGeometry.Loft(bow, "GripWrap" + i, new[] { new Vector3(0, -.132f + i * .021f, .01f + i * .005f), new Vector3(0, -.127f + i * .021f, .01f + i * .005f) }, new[] { new Vector2(.026f, .024f), new Vector2(.026f, .024f) }, 10, body, false);

            Vector3[] trigger = { new Vector3(0, -.018f, .041f), new Vector3(0, -.082f, .063f), new Vector3(0, -.08f, .142f), new Vector3(0, .025f, .142f) };
            // Four points give three segments, which form the guard around the trigger.
            for (int i = 0; i < 3; ++i) SynthGeometry.Beam(bow, "TriggerGuard" + i, trigger[i], trigger[i + 1], .012f, .009f, metal);
            SynthGeometry.Beam(bow, "Trigger", new Vector3(0, .01f, .094f), new Vector3(0, -.037f, .079f), .012f, .007f, metal);

            Prism(bow, "ShortReceiver", new[] { -.11f, -.07f, .12f, .235f }, new[] { .031f, .041f, .037f, .022f }, new[] { .029f, .037f, .029f, .022f }, .051f, body);
            Prism(bow, "CompactRail", new[] { -.09f, .1f, .295f, .35f }, new[] { .018f, .021f, .014f, .008f }, new[] { .01f, .009f, .008f, .004f }, .094f, metal);
            // Each mirrored part puts its x offset through the sign, and its yaw angle where it
            // has one, so the left and right copies match.
            foreach (int direction in new[] { -1, 1 }) {
                Ribbon(bow, "SilverLimb" + direction, new[] { new Vector3(direction * .024f, .06f, .17f), new Vector3(direction * .095f, .07f, .23f), new Vector3(direction * .145f, .071f, .255f), new Vector3(direction * .185f, .066f, .205f) }, new[] { .026f, .024f, .02f, .012f }, .022f, metal);
                Ribbon(bow, "LimbInset" + direction, new[] { new Vector3(direction * .045f, .076f, .183f), new Vector3(direction * .097f, .085f, .226f), new Vector3(direction * .142f, .085f, .247f) }, new[] { .009f, .009f, .007f }, .004f, body);
                SynthGeometry.Beam(bow, "Brace" + direction, new Vector3(direction * .034f, .047f, .1f), new Vector3(direction * .18f, .055f, .205f), .009f, .009f, body);
                SynthGeometry.Box(bow, "SilverReceiverPlate" + direction, new Vector3(direction * .035f, .062f, .025f), new Vector3(.014f, .048f, .11f), metal, Quaternion.Euler(0, direction * 8, 0));
                SynthGeometry.Box(bow, "BurgundyLatch" + direction, new Vector3(direction * .044f, .064f, .04f), new Vector3(.005f, .018f, .031f), accent, Quaternion.identity);
                SynthGeometry.Box(bow, "LimbCollar" + direction, new Vector3(direction * .032f, .063f, .175f), new Vector3(.022f, .035f, .03f), accent, Quaternion.Euler(0, direction * 28, 0));
            }
            Prism(bow, "SilverRearHousing", new[] { -.108f, -.065f, .005f }, new[] { .024f, .034f, .028f }, new[] { .026f, .03f, .026f }, .051f, metal);
            SynthGeometry.Box(bow, "ReceiverSpine", new Vector3(0, .088f, .075f), new Vector3(.014f, .012f, .26f), body, Quaternion.identity);
            SynthGeometry.Box(bow, "GripPommel", new Vector3(0, -.146f, .005f), new Vector3(.05f, .025f, .047f), metal, Quaternion.Euler(-8, 0, 0));
            // The string width and depth match the x and z of the last SilverLimb point, so the
            // string meets the limb tips.
            String(bow, .185f, .205f);
            SynthGeometry.Box(bow, "RearSight", new Vector3(0, .108f, -.055f), new Vector3(.039f, .011f, .013f), metal, Quaternion.identity);
            // The loaded bolt sits at the front of the rail, scaled to 55%.
            Transform loaded = SynthGeometry.Root(bow, "LoadedBolt", new Vector3(0, .103f, .39f), Quaternion.identity);
            SynthGeometry.Bolt(loaded, false, false);
            loaded.localScale = Vector3.one * .55f;
            return bow;
        }
        /// <summary>
        /// Draws the string as a three-point V with its middle pulled back to z -0.06. Local space
        /// keeps it attached to the bow as the bow moves.
        /// </summary>
        static void String(Transform root, float width, float z) {
            Transform cord = SynthGeometry.Root(root, "CrossbowString", Vector3.zero, Quaternion.identity);
            LineRenderer line = cord.gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.positionCount = 3;
            line.SetPositions(new[] { new Vector3(-width, .07f, z), new Vector3(0, .07f, -.06f), new Vector3(width, .07f, z) });
            line.startWidth = line.endWidth = .003f; line.sharedMaterial = SynthGeometry.Dark;
        }
        /// <summary>
        /// z gives each ring's depth, and x and y give its half-width and half-height; all three
        /// arrays must share one length. The octagon's chamfered points lie within [-1, 1] and are
        /// scaled per ring, then raised by centre.
        /// </summary>
        static void Prism(Transform root, string name, float[] z, float[] x, float[] y, float centre, Material material) {
            List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
            Vector2[] section = { new Vector2(-.7f, -1), new Vector2(.7f, -1), new Vector2(1, -.7f), new Vector2(1, .7f), new Vector2(.7f, 1), new Vector2(-.7f, 1), new Vector2(-1, .7f), new Vector2(-1, -.7f) };
            for (int ring = 0; ring < z.Length; ++ring) foreach (Vector2 point in section) vertices.Add(new Vector3(point.x * x[ring], centre + point.y * y[ring], z[ring]));
            for (int ring = 0; ring < z.Length - 1; ++ring) {
                for (int i = 0; i < 8; ++i) {
                    // a and b are neighbours on one ring, and c and d are the matching vertices on
                    // the next ring. The modulo wraps vertex 7 back to 0, so each quad becomes two
                    // triangles.
                    int a = ring * 8 + i, b = ring * 8 + (i + 1) % 8, c = a + 8, d = b + 8;
                    triangles.AddRange(new[] { a, d, c, a, b, d });
                }
            }
            // Both ends are capped with six-triangle fans from vertex 0 of their ring. The winding
            // is opposite at each end so both caps face outward. Four rings give 32 vertices, 48
            // side triangles and 12 cap triangles.
            for (int i = 1; i < 7; ++i) { triangles.AddRange(new[] { 0, i + 1, i }); int last = (z.Length - 1) * 8; triangles.AddRange(new[] { last, last + i, last + i + 1 }); }
            SynthGeometry.Mesh(root, name, vertices.ToArray(), triangles.ToArray(), material);
        }
        static void Ribbon(Transform root, string name, Vector3[] points, float[] widths, float thickness, Material material) {
            List<Vector3> vertices = new List<Vector3>(); List<int> triangles = new List<int>();
            for (int i = 0; i < points.Length; ++i) {
                // The tangent is a central difference between neighbouring points, clamped to the
                // path's ends, so interior rings lean halfway between their two segments.
                Vector3 direction = (points[Mathf.Min(points.Length - 1, i + 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                // The side vector is horizontal and scaled by that point's width, so the ribbon
                // spans twice the width and is thickness tall.
                Vector3 side = Vector3.Cross(Vector3.up, direction).normalized * widths[i], height = Vector3.up * thickness * .5f;
                vertices.Add(points[i] - side - height); vertices.Add(points[i] + side - height);
                vertices.Add(points[i] + side + height); vertices.Add(points[i] - side + height);
            }
            // Each ring has four vertices, and the modulo closes the loop around the rectangle.
            for (int ring = 0; ring < points.Length - 1; ++ring) for (int i = 0; i < 4; ++i) {
                int a = ring * 4 + i, b = ring * 4 + (i + 1) % 4, c = a + 4, d = b + 4;
                triangles.AddRange(new[] { a, d, c, a, b, d });
            }
            // The two end quads cap the first and last rings.
            triangles.AddRange(new[] { 0, 2, 1, 0, 3, 2 }); int end = (points.Length - 1) * 4;
            triangles.AddRange(new[] { end, end + 1, end + 2, end, end + 2, end + 3 });
            SynthGeometry.Mesh(root, name, vertices.ToArray(), triangles.ToArray(), material);
        }
    }
}
