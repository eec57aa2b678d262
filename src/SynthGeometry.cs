/*
 * Builds low-poly models in Unity from code: a few cached flat-colour materials, and helpers that
 * generate boxes, beams and lofted tubes as runtime meshes under new child transforms. Every shape
 * goes through Mesh, which fills UVs, recomputes normals and bounds, and attaches a filter and a
 * shadow-casting renderer. Box, Beam and Loft sit on top of it, and Bolt, Hood and Tail combine
 * them into a crossbow bolt, a hood with mask, and a coat-tail panel. Materials are made on first
 * property read and then shared, cloned from Template when it is set, so Template should be
 * assigned before any material is read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SynthSurvivor
{
    public static class SynthGeometry
    {
        /// <summary>
        /// When set, Mat clones this material instead of looking up a shader; a material cached
        /// before it was assigned keeps its old base.
        /// </summary>
        public static Material Template;
        /// <summary>
        /// Null until the matching property is first read, then reused by every mesh, so editing
        /// one changes all of them.
        /// </summary>
        private static Material cloth, dark, steel, trim, glow;

        public static Material Cloth
        {
            get { return cloth ?? (cloth = Mat("SynthBurgundy", new Color(0.35f, 0.14f, 0.55f), false, 0.05f)); }
        }
        public static Material Dark
        {
            get { return dark ?? (dark = Mat("SynthLeather", new Color(0.045f, 0.043f, 0.052f), false, 0.05f)); }
        }
        public static Material Steel
        {
            get { return steel ?? (steel = Mat("SynthSteel", new Color(0.57f, 0.61f, 0.65f), false, 0.8f)); }
        }
        public static Material Trim
        {
            get { return trim ?? (trim = Mat("SynthAntiqueSilver", new Color(0.33f, 0.28f, 0.24f), false, 0.7f)); }
        }
        public static Material Glow
        {
            // The only emissive material; it takes Plugin.Accent at first read, so later changes
            // to Accent don't reach the cached copy.
            get { return glow ?? (glow = Mat("SynthViolet", Plugin.Accent, true, 0.05f)); }
        }

        /// <summary>
        /// Each property is set only if the shader has it, so the same call works on either shader.
        /// Emissive gives a white emission texture and power 1.8, otherwise black and 0. Spec above
        /// 0.1 sets exponent 15, else 2: Steel (0.8) gets 15 and Cloth (0.05) gets 2.
        /// </summary>
        public static Material Mat(string name, Color color, bool emissive = false, float spec = 0.05f)
        {
            // Unity's bool conversion treats a destroyed Template as unset; if the first shader
            // name isn't found, Shader.Find returns null and the Standard shader is used.
            Material m = Template ? new Material(Template) : new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.name = name;
            // Plain white base and no normal map, so the flat colour reads cleanly.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_NormalTex")) m.SetTexture("_NormalTex", null);
            if (m.HasProperty("_EmTex")) m.SetTexture("_EmTex", emissive ? Texture2D.whiteTexture : Texture2D.blackTexture);
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", color);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", emissive ? 1.8f : 0f);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", spec);
            if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", spec > 0.1f ? 15 : 2);
            return m;
        }

        /// <summary>
        /// SetParent with worldPositionStays false, so position and rotation are taken as local to
        /// parent.
        /// </summary>
        public static Transform Root(Transform parent, string name, Vector3 position, Quaternion rotation)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = position;
            root.transform.localRotation = rotation;
            return root.transform;
        }

        /// <summary>
        /// UVs are each vertex's x and y, a flat projection along z. Normals are averaged over
        /// shared vertices, so hard edges need separate vertices per face, as Box provides. The
        /// default index format limits a mesh to 65535 vertices.
        /// </summary>
        public static MeshRenderer Mesh(Transform parent, string name, Vector3[] vertices, int[] triangles, Material material)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            Vector2[] uv = new Vector2[vertices.Length];
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(vertices[i].x, vertices[i].y);
            mesh.uv = uv;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The child sits at the parent's origin with no rotation, so vertex coordinates are
            // effectively in the parent's local space.
            Transform t = Root(parent, name, Vector3.zero, Quaternion.identity);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = t.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return r;
        }

        /// <summary>
        /// Size scales the vertices, not the transform, so the returned transform has unit scale.
        /// Each face gets its own four vertices (24 in all), which keeps faces flat-shaded.
        /// </summary>
        public static Transform Box(Transform parent, string name, Vector3 center, Vector3 size, Material material, Quaternion rotation)
        {
            Transform t = Root(parent, name, center, rotation);
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            // Each row lists a face's four corner indices; the first, 0,2,3,1, is the z = −0.5
            // face, clockwise when seen from outside, which Unity treats as front-facing.
            int[,] faces = { {0,2,3,1}, {4,5,7,6}, {0,1,5,4}, {2,6,7,3}, {0,4,6,2}, {1,3,7,5} };
            Vector3[] corners = new Vector3[8];
            // Bits of the index choose the corner: bit 0 gives x, bit 1 y, bit 2 z. Index 6
            // (binary 110) gives (−0.5, 0.5, 0.5).
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
            for (int f = 0; f < 6; f++)
            {
                int start = vertices.Count;
                for (int i = 0; i < 4; i++) vertices.Add(Vector3.Scale(corners[faces[f, i]], size));
                // Splits the quad along its start–start+2 diagonal into two triangles.
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            Mesh(t, name + "Geometry", vertices.ToArray(), triangles.ToArray(), material);
            return t;
        }

        public static void Beam(Transform parent, string name, Vector3 a, Vector3 b, float width, float thickness, Material material)
        {
            // Length runs along local z, width along x and thickness along y, centred at the
            // midpoint. Equal end points give a zero-length box with no usable direction.
            Box(parent, name, (a + b) * 0.5f, new Vector3(width, thickness, Vector3.Distance(a, b)), material, Quaternion.LookRotation(b - a));
        }

        // Lofts through successive elliptical cross-sections, capping both ends.
        public static MeshRenderer Loft(Transform parent, string name, Vector3[] centers, Vector2[] radii, int segments, Material material, bool diamond = false)
        {
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // Rings lie in the XZ plane at each centre, so the loft runs along y; radii.x spans x
            // and radii.y spans z. Radii needs at least as many entries as centers.
            for (int ring = 0; ring < centers.Length; ring++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // Diamond puts the first vertex at 0°; otherwise every ring turns by 22.5°.
                    // With 4 segments and diamond the vertices sit on the ±x and ±z axes.
                    float angle = (s * 360f / segments + (diamond ? 0f : 22.5f)) * Mathf.Deg2Rad;
                    v.Add(centers[ring] + new Vector3(Mathf.Cos(angle) * radii[ring].x, 0f, Mathf.Sin(angle) * radii[ring].y));
                }
            }
            for (int ring = 0; ring < centers.Length - 1; ring++)
                for (int s = 0; s < segments; s++)
                {
                    // a and b are neighbours on this ring, c and d the same on the next; the
                    // modulo closes the tube. With 4 segments, ring 0, s = 3: a = 3, b = 0, c = 7,
                    // d = 4.
                    int a = ring * segments + s, b = ring * segments + (s + 1) % segments, c = a + segments, d = b + segments;
                    t.AddRange(new[] { a, c, d, a, d, b });
                }
            // Each cap is a fan with segments − 2 triangles, wound oppositely at the two ends so
            // both face outward like the walls. A zero-radius ring, as at the bolt tip, gives a
            // zero-area cap.
            for (int s = 1; s < segments - 1; s++)
            {
                t.AddRange(new[] { 0, s, s + 1 });
                // e is the first vertex of the last ring; the fan needs segments ≥ 3 to produce
                // any triangle.
                int e = (centers.Length - 1) * segments;
                t.AddRange(new[] { e, e + s + 1, e + s });
            }
            return Mesh(parent, name, v.ToArray(), t.ToArray(), material);
        }

        public static Transform Crossbow(Transform parent, string name)
        {
            return SynthCrossbow.Build(parent, name);
        }

        // Steel shaft, four-sided pointed head and three fletching vanes.
        public static void Bolt(Transform root, bool heavy, bool emitTrail = true)
        {
            // Heavy bolts scale every offset, size and the trail width by 1.35.
            float scale = heavy ? 1.35f : 1f;
            // Unscaled, the 0.5-long shaft centred at z = −0.15 spans z −0.40 to 0.10, and the
            // head starts at 0.13.
            Box(root, "BoltShaft", Vector3.back * 0.15f * scale, new Vector3(0.012f, 0.012f, 0.50f) * scale, Steel, Quaternion.identity);
            // Euler(90, 0, 0) turns local up into +z, so the loft, which runs along y, points
            // forward; the tip ends at z = 0.22 unscaled.
            Transform head = Root(root, "BoltHead", new Vector3(0f, 0f, 0.13f) * scale, Quaternion.Euler(90f, 0f, 0f));
            // A 4-sided loft that narrows to a point; it is 0.035 wide on x and 0.012 on the other
            // axis, so the head is flat.
            Loft(head, "Head", new[] { Vector3.zero, Vector3.up * 0.09f * scale }, new[] { new Vector2(0.035f, 0.012f) * scale, Vector2.zero }, 4, Steel, true);
            float[] rolls = { 0f, 120f, 240f };
            // Each vane's offset turns with its roll, so the three stand 120° apart around the shaft.
            foreach (float roll in rolls) Box(root, "Fletching", Quaternion.Euler(0f, 0f, roll) * new Vector3(0f, 0.018f, -0.31f) * scale, new Vector3(0.005f, 0.04f, 0.09f) * scale, Cloth, Quaternion.Euler(0f, 0f, roll));
            if (emitTrail)
            {
                // Width tapers to zero and alpha from 0.5 to 0 over 0.075 s; the trail casts no
                // shadow.
                TrailRenderer trail = root.gameObject.AddComponent<TrailRenderer>();
                trail.time = 0.075f;
                trail.startWidth = 0.022f * scale;
                trail.endWidth = 0f;
                trail.sharedMaterial = Glow;
                trail.startColor = new Color(0.7f, 0.55f, 0.95f, 0.5f);
                trail.endColor = new Color(0.7f, 0.55f, 0.95f, 0f);
                trail.minVertexDistance = 0.04f;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        // Tall winged hood created from radial flat-shaded bands.  Eye slits sit inside the hood.
        public static void Hood(Transform parent)
        {
            Transform hood = Root(parent, "SynthHood", Vector3.zero, Quaternion.identity);
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            // Five rings, bottom to top; levels gives each ring's height and xr and zr its radii,
            // so all three arrays must stay the same length.
            float[] levels = { -0.18f, -0.06f, 0.11f, 0.25f, 0.31f };
            float[] xr = { 0.19f, 0.235f, 0.255f, 0.19f, 0.085f };
            float[] zr = { 0.15f, 0.22f, 0.235f, 0.19f, 0.085f };
            for (int ring = 0; ring < levels.Length; ring++)
                for (int i = 0; i <= 16; i++)
                {
                    // 17 points from 65° to 295°, a 230° arc. With x = sin and z = cos, the 130°
                    // gap centres on +z, leaving the front open where the mask and eye slits sit.
                    float a = Mathf.Lerp(65f, 295f, i / 16f) * Mathf.Deg2Rad; // broad open gullet
                    v.Add(new Vector3(Mathf.Sin(a) * xr[ring], levels[ring], Mathf.Cos(a) * zr[ring]));
                }
            for (int ring = 0; ring < levels.Length - 1; ring++)
                for (int i = 0; i < 16; i++)
                {
                    // The stride is 17 because the arc is open, so there is no wrap-around as in
                    // Loft.
                    int a = ring * 17 + i, b = a + 1, c = a + 17, d = c + 1;
                    // Each quad is emitted twice with opposite winding so the cloth shows from
                    // inside and outside.
                    t.AddRange(new[] { a, c, d, a, d, b, d, c, a, b, d, a });
                }
            Mesh(hood, "HoodCloth", v.ToArray(), t.ToArray(), Cloth);
            // Two rows of three points, lower and upper, make four triangles, each repeated
            // reversed to give eight.
            Mesh(hood, "Brow", new[] { new Vector3(-0.19f, 0.16f, 0.16f), new Vector3(0f, 0.215f, 0.29f), new Vector3(0.19f, 0.16f, 0.16f), new Vector3(-0.13f, 0.27f, 0.08f), new Vector3(0f, 0.31f, 0.14f), new Vector3(0.13f, 0.27f, 0.08f) }, new[] { 0, 3, 4, 0, 4, 1, 1, 4, 5, 1, 5, 2, 4, 3, 0, 1, 4, 0, 5, 4, 1, 2, 5, 1 }, Cloth);
            Loft(hood, "Mask", new[] { new Vector3(0f, -0.16f, 0.02f), new Vector3(0f, -0.08f, 0.025f), new Vector3(0f, 0.1f, 0.015f), new Vector3(0f, 0.16f, 0f) }, new[] { new Vector2(0.10f, 0.10f), new Vector2(0.145f, .13f), new Vector2(0.145f, .13f), new Vector2(0.10f, 0.08f) }, 12, Dark);
            // side is −1 then 1, mirroring the x offset and the yaw and roll angles.
            for (int side = -1; side <= 1; side += 2) Box(hood, "EyeSlit", new Vector3(side * 0.062f, 0.07f, 0.175f), new Vector3(0.064f, 0.012f, 0.009f), Glow, Quaternion.Euler(0, side * 12, side * -7));
            // A defined collar transition stops the cloth reading as a detached tube.
            Loft(hood, "Scarf", new[] { new Vector3(0f, -0.20f, 0f), new Vector3(0f, -0.12f, 0f) }, new[] { new Vector2(0.19f, 0.16f), new Vector2(0.18f, 0.15f) }, 12, Dark);
        }

        // Open coat tail: a single rear outer panel with trimmed edges.
        public static Transform Tail(Transform parent, string name, int side)
        {
            // side is used as a ±1 multiplier; it mirrors the panel's x offset and inset.
            Transform tail = Root(parent, name, new Vector3(side * 0.17f, -0.02f, -0.11f), Quaternion.identity);
            List<Vector3> v = new List<Vector3>();
            List<int> t = new List<int>();
            float[] drops = { 0f, -0.25f, -0.52f, -0.82f };
            for (int ring = 0; ring < 4; ring++)
            {
                // Panel widens down the body, then tapers at the hem.
                float halfWidth = new[] { 0.16f, 0.18f, 0.20f, 0.13f }[ring];
                // Rows shift toward side by 0.025 and back by 0.045 per ring; with side 1, ring 3
                // sits at x 0.075 and z −0.135.
                float xInset = side * ring * 0.025f;
                float z = -ring * 0.045f;
                v.Add(new Vector3(xInset - halfWidth, drops[ring], z));
                // The middle point rises 0.015 and sits 0.035 further back, adding a shallow
                // vertical crease.
                v.Add(new Vector3(xInset, drops[ring] + 0.015f, z - 0.035f));
                v.Add(new Vector3(xInset + halfWidth, drops[ring], z));
            }
            for (int r = 0; r < 3; r++)
                for (int s = 0; s < 2; s++)
                {
                    // Three vertices per row give two quads per band, emitted double-sided as in
                    // the hood.
                    int a = r * 3 + s, b = a + 1, c = a + 3, d = c + 1;
                    t.AddRange(new[] { a, c, d, a, d, b, d, c, a, b, d, a });
                }
            Mesh(tail, "SplitCoatPanel", v.ToArray(), t.ToArray(), Cloth);
            // Row r's left vertex is index r × 3, so v[0] to v[9] trims the left edge top to hem
            // and v[2] to v[11] the right.
            Beam(tail, "CoatEdge", v[0], v[9], .012f, .006f, Trim);
            Beam(tail, "CoatEdge", v[2], v[11], .012f, .006f, Trim);
            return tail;
        }
    }
}
