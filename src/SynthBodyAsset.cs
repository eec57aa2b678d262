/*
 * Builds the Synth survivor's replacement body: a skinned mesh read from a custom binary resource,
 * a texture decoded from an embedded PNG, and a SkinnedMeshRenderer that binds them to the model's
 * skeleton. Build is the entry point. On first use it loads the mesh, bone names and texture and
 * caches them in static fields, then places a new renderer beside the old body mesh. Bones the
 * skeleton lacks are created on the spot, parented through ParentOf and posed from the mesh's bind
 * poses. Plain and LoadTexture are public so they can also be used on other materials and
 * resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;
using RoR2;

namespace SynthSurvivor
{
    // The custom body: a skinned mesh and its texture, loaded from embedded resources and
    // attached to the model's skeleton.
    public static class SynthBodyAsset
    {
        public static UnityEngine.Mesh BodyMesh => mesh;

        /// <summary>
        /// These are cached across calls: Build fills them once and reuses them, so every built
        /// body shares one mesh and one texture. BodyMesh and BoneNames stay null until the first
        /// Build.
        /// </summary>
        private static UnityEngine.Mesh mesh;
        private static UnityEngine.Texture2D texture;
        private static string[] names;

        public static string[] BoneNames => names;

        /// <summary>
        /// Opens a resource embedded in this assembly by its manifest name. A wrong name fails
        /// here, with the name in the message, rather than later as a null stream.
        /// </summary>
        private static Stream Resource(string name)
        {
            var s = typeof(SynthBodyAsset).Assembly.GetManifestResourceStream(name);
            if (s == null) throw new Exception("Missing embedded resource " + name);
            return s;
        }

        /// <summary>
        /// Reads the zmesh layout in order: a four-char tag, four Int32s (version, vertex, triangle
        /// and bone counts), the bone names, one 4x4 bind pose per bone, the vertex records and
        /// finally the triangle indices. A read past the end of the stream throws.
        /// </summary>
        private static UnityEngine.Mesh LoadMesh(out string[] boneNames)
        {
            using (var stream = Resource("Synth.Body.zmesh"))
            using (var b = new BinaryReader(stream))
            {
                if (new string(b.ReadChars(4)) != "ZMSH")
                    throw new Exception("Synth body mesh has an unknown format");
                int version = b.ReadInt32();
                int vertexCount = b.ReadInt32();
                int triangleCount = b.ReadInt32();
                int boneCount = b.ReadInt32();
                if (version != 1) throw new Exception("Synth body mesh version " + version);

                boneNames = new string[boneCount];
                // Each name is an Int32 character count followed by that many characters. The
                // names array keeps the file's bone order, which the bind poses, the bone weights
                // and Build's bones array all index into.
                for (int i = 0; i < boneCount; i++) boneNames[i] = new string(b.ReadChars(b.ReadInt32()));
                var bindposes = new UnityEngine.Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    var m = new UnityEngine.Matrix4x4();
                    // Each matrix is sixteen floats filled row by row, so the first four are row
                    // 0.
                    for (int r = 0; r < 4; r++)
                        for (int c = 0; c < 4; c++) m[r, c] = b.ReadSingle();
                    bindposes[i] = m;
                }

                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                var weights = new BoneWeight[vertexCount];
                // Each vertex is sixteen four-byte values, 64 bytes: position, normal, UV, four
                // bone indices and four weights. The indices are read into locals first, so the
                // file order is indices then weights.
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                    normals[i] = new Vector3(b.ReadSingle(), b.ReadSingle(), b.ReadSingle());
                    uvs[i] = new Vector2(b.ReadSingle(), b.ReadSingle());
                    int i0 = b.ReadInt32(), i1 = b.ReadInt32(), i2 = b.ReadInt32(), i3 = b.ReadInt32();
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = i0, boneIndex1 = i1, boneIndex2 = i2, boneIndex3 = i3,
                        weight0 = b.ReadSingle(), weight1 = b.ReadSingle(),
                        weight2 = b.ReadSingle(), weight3 = b.ReadSingle(),
                    };
                }
                // triangleCount counts triangles, so 2 triangles mean 6 Int32 vertex indices.
                var triangles = new int[triangleCount * 3];
                for (int i = 0; i < triangles.Length; i++) triangles[i] = b.ReadInt32();

                var mesh = new UnityEngine.Mesh
                {
                    name = "SynthBody",
                    // Past 65k vertices the mesh needs 32-bit indices.
                    indexFormat = vertexCount > 65000
                        ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16,
                };
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.boneWeights = weights;
                mesh.bindposes = bindposes;
                mesh.triangles = triangles;
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                // Passing false leaves the mesh readable after upload; Build reads mesh.bindposes
                // back when it creates missing bones.
                mesh.UploadMeshData(false);
                return mesh;
            }
        }

        private static UnityEngine.Texture2D LoadTexture()
        {
            return LoadTexture("Synth.Body.png");
        }

        /// <summary>
        /// Decodes an embedded image into a new mipmapped RGBA32 texture. The 2x2 size is only a
        /// starting size, which LoadImage replaces with the image's own size.
        /// </summary>
        public static UnityEngine.Texture2D LoadTexture(string resource)
        {
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            using (var stream = Resource(resource))
            {
                var data = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked for, so the loop below keeps
                // reading until the whole resource is in the buffer.
                int read = 0;
                while (read < data.Length) read += stream.Read(data, read, data.Length - read);
                ImageConversion.LoadImage(tex, data, false);
            }
            tex.name = resource;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Rebuilds the mip chain for trilinear filtering and then releases the CPU copy, so
            // the texture can't be read back from script afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // The parent of a bone the model lacks: tail segments chain from the pelvis, ears hang
        // off the head, pony segments chain from the head, and coat tufts chain per strand
        // from the pelvis.
        private static string ParentOf(string name)
        {
            if (name.StartsWith("tail."))
            {
                int seg = int.Parse(name.Substring(5));
                return seg == 0 ? "pelvis" : "tail." + (seg - 1);
            }
            if (name.StartsWith("ear.")) return "head";
            if (name.StartsWith("pony."))
            {
                int seg = int.Parse(name.Substring(5));
                return seg == 0 ? "head" : "pony." + (seg - 1);
            }
            if (name.StartsWith("coat."))
            {
                // For coat.3.2 the body is 3.2, the strand is 3 and the segment is 2, giving
                // coat.3.1; coat.3.0 hangs from the pelvis.
                var body = name.Substring(5);
                int dot = body.IndexOf('.');
                int seg = int.Parse(body.Substring(dot + 1));
                return seg == 0 ? "pelvis" : "coat." + body.Substring(0, dot) + "." + (seg - 1);
            }
            return null;
        }

        // Strips flow, fresnel and emission from a material so only the plain surface shows.
        public static void Plain(UnityEngine.Material m)
        {
            // Unity's overloaded bool check also returns early for a destroyed material.
            if (!m) return;
            foreach (var k in new[] { "FLOWMAP", "FRESNEL_EMISSION", "_EMISSION", "FORCE_SPEC" })
                m.DisableKeyword(k);
            // Each property is set only when the material's shader has it, so the same call works
            // on materials with different shaders.
            foreach (var f in new[] { "_FlowmapOn", "_FlowEmissionStrength", "_FresnelBoost",
                                      "_EmPower", "_FresnelOn" })
                if (m.HasProperty(f)) m.SetFloat(f, 0f);
            foreach (var c in new[] { "_EmColor", "_EmissionColor", "_FlashColor" })
                if (m.HasProperty(c)) m.SetColor(c, Color.black);
            foreach (var t in new[] { "_FlowHeightmap", "_FlowHeightRamp", "_FresnelRamp",
                                      "_FresnelMask", "_EmTex" })
                if (m.HasProperty(t)) m.SetTexture(t, null);
        }

        public static SkinnedMeshRenderer Build(Transform model)
        {
            // The first call loads and caches; later calls reuse the cached mesh, names and
            // texture.
            if (!mesh) mesh = LoadMesh(out names);
            if (!texture) texture = LoadTexture();

            var oldBody = SynthModel.Find(model, "meshSeekerBody");
            var oldRenderer = oldBody ? oldBody.GetComponent<SkinnedMeshRenderer>() : null;

            var host = new GameObject("SynthBodyMesh");
            host.layer = model.gameObject.layer;
            // The new renderer takes the old body mesh's parent and local transform so it lines up
            // with that mesh. Without the old mesh it sits directly under the model in its default
            // pose.
            host.transform.SetParent(oldBody ? oldBody.parent : model, false);
            if (oldBody)
            {
                host.transform.localPosition = oldBody.localPosition;
                host.transform.localRotation = oldBody.localRotation;
                host.transform.localScale = oldBody.localScale;
            }

            var renderer = host.AddComponent<SkinnedMeshRenderer>();

            // Resolve each bone; missing ones are created under their parents from the bind poses.
            var bones = new Transform[names.Length];
            var indexByName = new Dictionary<string, int>();
            // Maps each bone name to its index so that a created bone can find its parent's entry
            // in bones.
            for (int i = 0; i < names.Length; i++) indexByName[names[i]] = i;
            // CoatRoots is rebuilt on every Build and lists only the coat roots this call had to
            // create.
            CoatRoots.Clear();
            for (int i = 0; i < names.Length; i++)
            {
                bones[i] = SynthModel.Find(model, names[i]);
                if (bones[i]) continue;

                var parentName = ParentOf(names[i]);
                // A bone that ParentOf doesn't know can't be created, so its weights bind to ROOT,
                // or to the model itself, and the mesh still skins.
                if (parentName == null)
                {
                    Debug.LogWarning("Synth body: bone " + names[i] + " not found");
                    bones[i] = SynthModel.Find(model, "ROOT") ?? model;
                    continue;
                }
                int pIndex;
                // A parent created earlier in this loop is used directly. That only works when the
                // parent's name comes before the child's in the bone list, as tail.0 before
                // tail.1. Otherwise the parent is looked up in the model, and failing that the
                // model itself becomes the parent.
                var parent = indexByName.TryGetValue(parentName, out pIndex) && bones[pIndex]
                    ? bones[pIndex] : SynthModel.Find(model, parentName);
                if (!parent) parent = model;

                var existing = -1;
                // Finds which earlier mesh bone the parent is, so its bind pose can be used. A
                // parent outside the mesh's bones gets identity.
                for (int p = 0; p < i; p++) if (bones[p] == parent) { existing = p; break; }
                var parentBind = existing >= 0 ? mesh.bindposes[existing]
                                               : UnityEngine.Matrix4x4.identity;
                // A bind pose is the inverse of the bone's mesh-space matrix. So parentBind times
                // the inverse of the child's bind pose gives the child's pose in the parent's
                // space, and with an identity parent it is the child's mesh-space pose.
                var local = parentBind * mesh.bindposes[i].inverse;

                var bone = new GameObject(names[i]).transform;
                bone.SetParent(parent, false);
                bone.localPosition = local.GetColumn(3);
                // Column 3 holds the translation, and columns 2 and 1 the forward and up axes.
                // Building the rotation from those axes drops any scale in the matrix, and scale
                // is then set to one.
                bone.localRotation = Quaternion.LookRotation(local.GetColumn(2),
                    local.GetColumn(1));
                bone.localScale = Vector3.one;
                bones[i] = bone;
                // Records in CoatRoots the strand roots (segment 0) of the coat bones created
                // here.
                if (names[i].StartsWith("coat.") && names[i].EndsWith(".0"))
                    CoatRoots.Add(names[i]);
            }

            renderer.bones = bones;
            renderer.rootBone = oldRenderer && oldRenderer.rootBone
                ? oldRenderer.rootBone : SynthModel.Find(model, "ROOT");
            renderer.sharedMesh = mesh;
            // Fixed bounds in root-bone space: centred 1 unit along z and 2.6 units across on each
            // axis. With updateWhenOffscreen off they are not recomputed from the bones.
            renderer.localBounds = new Bounds(new Vector3(0f, 0f, 1f), new Vector3(2.6f, 2.6f, 2.6f));
            renderer.updateWhenOffscreen = false;
            // Four bones per vertex, matching the four weights in each vertex record.
            renderer.quality = SkinQuality.Bone4;

            // Starts from the old body's material so the shader and settings match, or from
            // SynthGeometry.Template when there is none. The copy leaves the source material
            // untouched.
            var src = oldRenderer && oldRenderer.sharedMaterial ? oldRenderer.sharedMaterial : SynthGeometry.Template;
            var material = new UnityEngine.Material(src) { name = "SynthBodyMaterial" };
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            foreach (var t in new[] { "_NormalTex", "_EmTex", "_FresnelMask", "_FlowHeightmap" })
                if (material.HasProperty(t)) material.SetTexture(t, null);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            if (material.HasProperty("_NormalStrength"))
                material.SetFloat("_NormalStrength", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.25f);
            if (material.HasProperty("_SpecularStrength"))
                material.SetFloat("_SpecularStrength", 0.15f);
            // Plain runs last and also clears the emission, flow and fresnel keywords and values
            // that the lines above don't touch.
            Plain(material);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return renderer;
        }

        /// <summary>
        /// Filled only by Build, so read it after a Build call.
        /// </summary>
        public static readonly List<string> CoatRoots = new List<string>();
    }
}
