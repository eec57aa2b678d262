/*
 * Builds a layered outfit onto a rigged humanoid model. Build measures key bones in model space
 * and feeds tubes, lofts, plates, straps and boxes into a Tailor, which collects triangles with
 * per-vertex bone weights grouped by material. Tailor.Finish turns each material group into its
 * own SkinnedMeshRenderer whose bindposes come from the bones' pose at that moment, so the
 * garments are shaped to the current pose and then follow the skeleton. The head mask is emitted
 * while the Tailor's Scale is shrunk around the skull, and Finish has to run after every piece is
 * added because it reads the collected lists. Coat builds each coat tail as a separate cloth mesh
 * skinned to its own new three-bone chain and hands the tail roots to the SynthModel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SynthSurvivor
{
    /// <summary>
    /// Additive costume pass. Armor is forged to the already-posed bind-pose model, while
    /// every layer inherits its transform from the bone it rides on.
    /// </summary>
    public static class SynthAppearance
    {
        /// <summary>
        /// Backing fields for the lazily created materials; they are static, so every model built
        /// in the session shares the same Material instances.
        /// </summary>
        private static Material armor, edge, vest, leather, hoodShadow, lining;
        /// <summary>
        /// Created on first access through SynthGeometry.Mat and cached by ??=, so later calls
        /// return the same instance.
        /// </summary>
        public static Material Armor => armor ??= SynthGeometry.Mat("SynthWeatheredArmor", new Color(.49f, .455f, .395f), spec: .32f);
        private static Material Edge => edge ??= SynthGeometry.Mat("SynthArmorEdges", new Color(.48f, .44f, .38f), spec: .35f);
        private static Material Vest => vest ??= SynthGeometry.Mat("SynthCharcoal", new Color(.11f, .105f, .115f), spec: .05f);
        private static Material Leather => leather ??= SynthGeometry.Mat("SynthHarnessLeather", new Color(.26f, .215f, .18f), spec: .12f);
        private static Material Shadow => hoodShadow ??= SynthGeometry.Mat("SynthMaskShadow", new Color(.025f, .025f, .029f), spec: .05f);
        private static Material Lining => lining ??= SynthGeometry.Mat("SynthCoatLining", new Color(.16f, .055f, .065f), spec: .05f);

        /// <summary>
        /// Adds the tailored body mesh and both coat tails to model and stores the tail roots on
        /// visual; throws if any required bone name is missing from the model.
        /// </summary>
        public static void Build(Transform model, SynthModel visual)
        {
            // One Tailor accumulates every body piece below; nothing is rendered until Finish at
            // the end of this method.
            var tailor = new Tailor(model);
            // Indices come from Tailor.Bone and are positions in its bone list, which later become
            // the BoneWeight indices.
            int pelvis = tailor.Bone("pelvis"), chest = tailor.Bone("chest"), head = tailor.Bone("head");
            // Model-local positions of the pelvis, chest and head bones; most offsets below are
            // added to these.
            var low = tailor.Point(pelvis); var high = tailor.Point(chest); var skull = tailor.Point(head);
            // Shoulder height is the mean of the two upper-arm bone heights, so the torso, plates
            // and wraps track the rig's actual arm sockets.
            float shoulders = (tailor.Point(tailor.Bone("upper_arm.r")).y + tailor.Point(tailor.Bone("upper_arm.l")).y) * .5f;

            // Body, legs and arms are loft tubes around living bone positions.
            float waistY = low.y + .025f, chestZ = low.z + .025f;
            // Five rings climb from below the waist to just under the skull, with x taken from the
            // pelvis for the lower rings and from the chest for the upper ones. The second ring is
            // split 50/50 between pelvis and chest, so the vest bends smoothly at the waist.
            tailor.Loft(new[] {
                new Vector3(low.x, waistY-.070f, chestZ), new Vector3(low.x, waistY+.100f, chestZ),
                new Vector3(high.x, shoulders-.130f, chestZ), new Vector3(high.x, shoulders-.025f, chestZ), new Vector3(high.x, skull.y-.160f, chestZ)
            }, new[] { new Vector2(.145f,.107f), new Vector2(.147f,.115f), new Vector2(.211f,.124f), new Vector2(.222f,.106f), new Vector2(.085f, .073f) },
               new[] { tailor.W(pelvis), tailor.W(pelvis, chest, .5f), tailor.W(chest), tailor.W(chest), tailor.W(chest) }, 10, Vest);
            // A short hip loft, rigid on the pelvis, that spans from 0.13 below the pelvis point
            // to 0.035 above it.
            tailor.Loft(new[] { low + Vector3.down*.13f, low + Vector3.up * .035f }, new[] { new Vector2(.19f,.115f), new Vector2(.165f,.113f) },
                new[] { tailor.W(pelvis), tailor.W(pelvis) }, 8, Vest);

            // side is -1 or 1 and mirrors every x offset in this loop, so the same numbers build
            // both halves.
            foreach (int side in new[] { -1, 1 })
            {
                // side 1 selects the ".r" bones and -1 the ".l" bones; the same side value also
                // sets the sign of the x offsets.
                string suffix = side == 1 ? ".r" : ".l";
                int thighB = tailor.Bone("thigh"+suffix), calfB = tailor.Bone("calf"+suffix), footB = tailor.Bone("foot"+suffix);
                int upper = tailor.Bone("upper_arm"+suffix), fore = tailor.Bone("lower_arm"+suffix), hand = tailor.Bone("hand"+suffix);
                var thigh = tailor.Point(thighB); var knee = tailor.Point(calfB); var heel = tailor.Point(footB);
                var shoulder = tailor.Point(upper); var elbow = tailor.Point(fore); var wrist = tailor.Point(hand);
                // Each limb tube runs from one joint point to the next and blends its weights from
                // the upper bone to the lower one.
                tailor.Tube(thigh, knee, new Vector2(.118f,.105f), new Vector2(.086f,.079f), thighB, calfB, Vest);
                tailor.Tube(knee, heel, new Vector2(.085f,.078f), new Vector2(.057f,.055f), calfB, footB, SynthGeometry.Dark);
                tailor.Tube(shoulder, elbow, new Vector2(.107f,.098f), new Vector2(.074f,.071f), upper, fore, SynthGeometry.Cloth);
                tailor.Tube(elbow, wrist, new Vector2(.060f,.058f), new Vector2(.036f,.035f), fore, hand, Vest);
                // A six-sided armor sleeve over the middle of the forearm, from 12% to 86% of the
                // way from elbow to wrist, slightly wider than the cloth tube beneath it.
                tailor.Tube(Vector3.Lerp(elbow,wrist,.12f), Vector3.Lerp(elbow,wrist,.86f), new Vector2(.072f,.068f), new Vector2(.047f,.046f), fore, hand, Armor, 6);
                // An edge ring near the elbow; passing fore twice keeps it fully on the forearm
                // bone.
                tailor.Tube(Vector3.Lerp(elbow,wrist,.10f), Vector3.Lerp(elbow,wrist,.19f), new Vector2(.075f,.071f), new Vector2(.073f,.070f), fore, fore, Edge, 6);
                // Three bands at t = .25, .47 and .69 along the forearm, each .065 long, with
                // radii shrinking toward the wrist. For r = 0 the radius is lerp(.069, .048, .25)
                // ≈ .064, and the middle band is leather while the others are edge material.
                for (int r = 0; r < 3; r++)
                {
                    float t = .25f + r*.22f;
                    var center = Vector3.Lerp(elbow, wrist, t);
                    float radius = Mathf.Lerp(.069f, .048f, t);
                    tailor.Tube(center, Vector3.Lerp(elbow,wrist,t+.065f), new Vector2(radius+.004f,radius+.003f), new Vector2(radius,radius), fore, fore, r == 1 ? Leather : Edge, 6);
                }

                // Shoulder plates, edged with straps along their rim.
                var armorHome = new Vector3(high.x + side*.224f, shoulders-.015f, chestZ);
                // Six rim points around the plate centre, with x offsets mirrored by side, so both
                // shoulder plates are mirror images.
                var scalePoints = new[] {
                    armorHome + new Vector3(-side*.065f, .035f, -.090f), armorHome + new Vector3(side*.060f, .014f, -.110f),
                    armorHome + new Vector3(side*.104f, -.075f, -.075f), armorHome + new Vector3(side*.108f,-.093f, .055f),
                    armorHome + new Vector3(side*.058f,-.055f, .110f), armorHome + new Vector3(-side*.065f,.018f, .090f)
                };
                // Fans the rim to a raised centre; by Plate's rule the triangles at indices 0 and
                // 3 take the Edge material and the rest Armor.
                tailor.Plate(scalePoints, armorHome+new Vector3(side*.015f,.048f,0), tailor.W(chest), Armor, Edge);
                // The modulo wraps the last rim point back to the first, closing the strap loop
                // around the plate.
                for (int b=0;b<scalePoints.Length;b++)
                {
                    var p=scalePoints[b]; var n=scalePoints[(b+1)%scalePoints.Length];
                    // Each strap is lifted .003 upward so it sits on top of the plate surface.
                    tailor.Strap(p+Vector3.up*.003f, n+Vector3.up*.003f, .009f, tailor.W(chest), tailor.W(chest), Edge);
                }
                // Two small leather blocks, one in front of and one behind the plate top, rigid on
                // the chest.
                foreach (float z in new[]{-.060f,.065f})
                    tailor.Box(armorHome+new Vector3(-side*.035f,.038f,z), new Vector3(.012f,.009f,.012f), tailor.W(chest), Leather);

                // Knee plate and brace strapped to the knee.
                var kneeFace = knee + Vector3.forward*.067f;
                // A five-point knee plate set .067 in front of the knee and rigidly weighted to
                // the calf bone, so it moves with the shin.
                tailor.Plate(new[] {
                    kneeFace+new Vector3(-.070f,.050f,0), kneeFace+new Vector3(.070f,.050f,0), kneeFace+new Vector3(.064f,-.050f,.015f),
                    kneeFace+new Vector3(0f,-.090f,.032f), kneeFace+new Vector3(-.064f,-.050f,.015f)
                }, kneeFace+new Vector3(0,-.005f,.037f), tailor.W(calfB), Armor, Edge);
                // The brace is a flat leather box wrapped around the knee point, also on the calf
                // bone.
                tailor.Box(knee+new Vector3(0,-.025f,-.006f), new Vector3(.16f,.032f,.15f), tailor.W(calfB), Leather);

                // Boot with an ankle strap and buckle.
                tailor.Boot(heel, tailor.W(footB), SynthGeometry.Dark, Armor);
                // An ankle strap box .070 above the heel point, weighted to the foot.
                tailor.Box(heel+new Vector3(0,.070f,.005f), new Vector3(.118f,.036f,.115f), tailor.W(footB), Leather);
                // The buckle is offset toward the outside of each leg by side*.058.
                tailor.Box(heel+new Vector3(side*.058f,.070f,.010f), new Vector3(.018f,.045f,.045f), tailor.W(footB), Edge);

                // Travel wraps: fixed to the chest, free cloth sweeping outward and backward.
                tailor.Quad(new Vector3(high.x+side*.105f,shoulders-.012f,chestZ+.085f), new Vector3(high.x+side*.205f,shoulders-.045f,chestZ+.100f),
                    new Vector3(low.x+side*.163f,waistY-.025f,chestZ+.130f), new Vector3(low.x+side*.102f,waistY+.030f,chestZ+.132f),
                    tailor.W(chest), tailor.W(pelvis), SynthGeometry.Cloth, both:true);
                // A second wrap behind the shoulder, fully on the chest, sweeping down and back.
                tailor.Quad(new Vector3(high.x+side*.055f,shoulders+.040f,chestZ-.055f), new Vector3(high.x+side*.260f,shoulders-.015f,chestZ-.070f),
                    new Vector3(high.x+side*.235f,shoulders-.190f,chestZ-.145f), new Vector3(high.x,shoulders-.235f,chestZ-.165f),
                    tailor.W(chest), tailor.W(chest), SynthGeometry.Cloth, both:true);
                // A hip pouch per side, built from a body, a darker lid and a small clasp, all
                // rigid on the pelvis.
                var pouchHome = low + new Vector3(side*.180f,-.025f,-.025f);
                tailor.Box(pouchHome, new Vector3(.085f,.120f,.085f), tailor.W(pelvis), Leather);
                tailor.Box(pouchHome+new Vector3(0,.052f,.012f), new Vector3(.094f,.024f,.094f), tailor.W(pelvis), SynthGeometry.Dark);
                tailor.Box(pouchHome+new Vector3(side*.09f,.012f,.015f), new Vector3(.012f,.028f,.025f), tailor.W(pelvis), Edge);
            }

            // Diagonal chest harness and a belt make the body read as one worn system.
            foreach (int side in new[] { -1, 1 })
            {
                // A thin lining-coloured strap from the shoulder down to the hip, weighted chest
                // at the top and pelvis at the bottom.
                tailor.Strap(new Vector3(high.x+side*.153f,shoulders-.090f,chestZ+.140f), new Vector3(low.x+side*.125f,waistY+.050f,chestZ+.144f), .010f, tailor.W(chest), tailor.W(pelvis), Lining);
                // Six studs are spaced evenly along a line just in front of that strap; u runs 0,
                // .2 … 1, and the weight follows it, so for u = .4 a stud is 60% chest and 40%
                // pelvis.
                for (int t=0;t<6;t++)
                {
                    float u=t/5f; var p=Vector3.Lerp(new Vector3(high.x+side*.162f,shoulders-.120f,chestZ+.151f), new Vector3(low.x+side*.142f,waistY+.070f,chestZ+.150f), u);
                    tailor.Box(p, new Vector3(.013f,.003f,.003f), tailor.W(chest,pelvis,u), Leather);
                }
            }
            foreach (int side in new[] { -1, 1 })
            {
                // Each strap starts at the opposite shoulder (-side) and ends at the same-side
                // hip, so the two iterations cross in an X on the front; the next line builds the
                // matching X on the back.
                tailor.Strap(new Vector3(high.x-side*.170f,shoulders-.065f,chestZ+.145f), new Vector3(low.x+side*.140f,waistY+.055f,chestZ+.135f), .045f, tailor.W(chest), tailor.W(pelvis), Leather);
                tailor.Strap(new Vector3(high.x-side*.180f,shoulders-.070f,chestZ-.140f), new Vector3(low.x+side*.140f,waistY+.055f,chestZ-.125f), .043f, tailor.W(chest), tailor.W(pelvis), Leather);
            }
            // A small armor plate on the chest front.
            tailor.Box(new Vector3(high.x-.020f,shoulders-.200f,chestZ+.167f), new Vector3(.058f,.045f,.014f), tailor.W(chest), Armor);
            // Belt loft with equal radii at both rings, so it is a straight band around the
            // pelvis.
            tailor.Loft(new[] { low + Vector3.down*.047f, low + Vector3.up*.015f }, new[] { new Vector2(.18f,.13f), new Vector2(.18f,.13f) },
                new[] { tailor.W(pelvis), tailor.W(pelvis) }, 10, Leather);

            // Rectangular buckle frame on the front of the belt.
            var faceHome = low + new Vector3(-.015f, -.013f, .142f);
            // Four thin Edge bars form the buckle frame: two uprights offset .034 sideways, plus
            // top and bottom bars offset .027.
            tailor.Box(faceHome + Vector3.left*.034f, new Vector3(.012f,.065f,.012f), tailor.W(pelvis), Edge);
            tailor.Box(faceHome + Vector3.right*.034f, new Vector3(.012f,.065f,.012f), tailor.W(pelvis), Edge);
            tailor.Box(faceHome + Vector3.up*.027f, new Vector3(.068f,.012f,.012f), tailor.W(pelvis), Edge);
            tailor.Box(faceHome + Vector3.down*.027f, new Vector3(.068f,.012f,.012f), tailor.W(pelvis), Edge);

            // Cloth panel hanging down the back from the shoulders.
            tailor.Quad(new Vector3(high.x-.085f,shoulders+.040f,chestZ-.080f), new Vector3(high.x+.085f,shoulders+.040f,chestZ-.080f),
                new Vector3(high.x+.130f,waistY-.220f,chestZ-.175f), new Vector3(high.x-.130f,waistY-.220f,chestZ-.175f),
                tailor.W(chest), tailor.W(chest), SynthGeometry.Cloth, both:true);

            // The head mask is built at reduced scale around the head bone and follows its movement.
            tailor.ScaleOrigin = skull; tailor.Scale = .82f;
            // While Scale is .82, every vertex the mask emits is pulled toward the skull point;
            // for example, a point .1 from the skull ends up .082 from it.
            Mask(tailor, skull, head);
            // Restored so any later geometry is emitted at full size.
            tailor.Scale = 1;
            // Bakes everything collected so far into skinned meshes under a child named
            // SynthTailoredBody.
            tailor.Finish("SynthTailoredBody");

            // Coat tails on both sides, each skinned to its own bone chain.
            visual.TailLeft = Coat(model, "SynthCoatLeft", low, -1);
            visual.TailRight = Coat(model, "SynthCoatRight", low, 1);
        }

        /// <summary>
        /// Emits the head covering in model space around h, fully weighted to the given bone; Build
        /// calls it with the Tailor's Scale already reduced.
        /// </summary>
        private static void Mask(Tailor s, Vector3 h, int bone)
        {
            var w=s.W(bone);
            // A six-sided loft from .13 below to .08 above the head point, using the near-black
            // Shadow material.
            s.Loft(new[]{h+Vector3.down*.13f,h+Vector3.up*.08f}, new[]{new Vector2(.11f,.12f),new Vector2(.13f,.115f)}, new[]{w,w}, 6, Shadow);
            // Two glow bars at x = ±.07, set .115 forward of the head point.
            foreach(int side in new[]{-1,1}) s.Box(h+new Vector3(side*.07f,-.02f,.115f), new Vector3(.014f,.06f,.012f), w, SynthVisuals.Glow);
        }

        private static void Hood(Tailor s, Vector3 center, int bone)
        {
            var w=s.W(bone); int n=12;
            var v=new[]{new Vector3(0,-.19f,-.005f), new Vector3(0,.035f,-.005f), new Vector3(0,.175f,-.035f), new Vector3(0,.245f,-.045f)};
            var rx=new[]{.173f,.188f,.120f,.012f}; var rz=new[]{.140f,.177f,.135f,.018f};
            var rings=new Vector3[v.Length,n+1];
            for(int r=0;r<v.Length;r++)for(int i=0;i<=n;i++){
                float a=Mathf.Lerp(57,303,i/(float)n)*Mathf.Deg2Rad;
                rings[r,i]=center+v[r]+new Vector3(Mathf.Sin(a)*rx[r],Mathf.Sin(a*3)*.009f,Mathf.Cos(a)*rz[r]);
            }
            for(int r=0;r<3;r++)for(int i=0;i<n;i++)s.Quad(rings[r,i],rings[r+1,i],rings[r+1,i+1],rings[r,i+1],w,w,SynthGeometry.Cloth,true);
            for(int i=0;i<n;i++) s.Triangle(rings[3,i],rings[3,i+1],center+new Vector3(0,.25f,-.045f),w,SynthGeometry.Cloth,true);

            // An open tapered visor: the band folds away instead of closing into a skull.
            var tip=center+new Vector3(0,.115f,.205f);
            s.Triangle(rings[3,0],rings[3,n],tip,w,SynthGeometry.Cloth,true);
            s.Triangle(rings[2,0],rings[3,0],tip,w,SynthGeometry.Cloth,true);
            s.Triangle(rings[3,n],rings[2,n],tip,w,SynthGeometry.Cloth,true);
            for(int edge=0;edge<=n;edge+=n)
            {
              s.Triangle(rings[1,edge],rings[2,edge],tip,w,SynthGeometry.Cloth,true);
              s.Triangle(rings[0,edge],rings[1,edge],tip,w,SynthGeometry.Cloth,true);
            }

            // Armored mask owns most of the face while the cowl folds away at the temples.
            var mask=new[]{
              center+new Vector3(-.100f,-.130f,.115f), center+new Vector3(.100f,-.130f,.115f),
              center+new Vector3(.110f,.075f,.120f), center+new Vector3(0,.115f,.140f), center+new Vector3(-.110f,.075f,.120f)
            };
            s.Plate(mask, center+new Vector3(0,-.012f,.175f), w, Shadow, Vest);

            // Throat plate below the mask, crossed by three horizontal bands.
            var throat=new[]{
              center+new Vector3(-.145f,-.110f,.140f), center+new Vector3(.145f,-.110f,.140f),
              center+new Vector3(.120f,-.270f,.130f), center+new Vector3(0,-.340f,.160f),
              center+new Vector3(-.130f,-.250f,.130f)
            };
            s.Plate(throat, center+new Vector3(0,-.19f,.19f), w, Vest, Shadow);
            for(int i=0;i<3;i++){
              float y=-.125f-i*.052f, side=.137f-i*.014f;
              s.Quad(center+new Vector3(-side,y,.154f), center+new Vector3(side,y-.023f,.155f),
                center+new Vector3(side*.82f,y-.058f,.170f), center+new Vector3(-side*.84f,y-.039f,.177f),
                w,w,i==1?SynthGeometry.Dark:Vest,true);
            }

        }

        /// <summary>
        /// Builds one coat tail as a skinned mesh under a frame attached to the pelvis. side is -1
        /// or 1 and mirrors the x layout and the hem profile. Returns the tail root, which holds
        /// the three-bone chain and the mesh object.
        /// </summary>
        private static Transform Coat(Transform model, string name, Vector3 hip, int side)
        {
            // The coat hangs from a frame under the pelvis and is skinned to its own three-bone chain.
            var pelvis=SynthModel.Find(model,"pelvis");
            // The frame is parented to the pelvis bone, so the whole tail follows the pelvis.
            var parentFrame=SynthGeometry.Root(pelvis,name+"Frame",Vector3.zero,Quaternion.identity);
            parentFrame.position=model.TransformPoint(hip); // capture-pose hip, not the current pelvis bone
            // Aligning with the model's rotation makes the tail's local axes match the model-space
            // numbers used below.
            parentFrame.rotation=model.rotation;
            // root is the space in which the coat vertices and its bones are laid out.
            var root=SynthGeometry.Root(parentFrame,name,Vector3.zero,Quaternion.identity);
            var points=new List<Vector3>(); var tris=new List<int>();
            bool[] panels={false,true}; // outer and inner panels
            foreach(bool back in panels)
            {
              int baseIndex=points.Count;
              // Final hem heights for each of the 13 columns, one array per panel; the uneven
              // values give a ragged hem.
              float[] crestDrop=back?new[]{-.66f,-.73f,-.78f,-.76f,-.64f,-.77f,-.81f,-.80f,-.78f,-.68f,-.75f,-.72f,-.62f}
                                        :new[]{-.64f,-.72f,-.76f,-.75f,-.68f,-.76f,-.79f,-.77f,-.66f,-.74f,-.71f,-.67f,-.58f};
              // A 6-row by 13-column grid per panel: t goes from 0 at the top row to 1 at the hem,
              // and u from 0 at the inner edge to 1 at the outer edge.
              for(int row=0;row<6;row++)for(int i=0;i<13;i++){
                float t=row/5f, u=i/12f;
                float width=back?Mathf.Lerp(.012f,.045f,t):Mathf.Lerp(.105f,.170f,t);
                float outer=Mathf.Lerp(.180f,back?.40f:.345f,t);
                // Every top-row point sits at -.025 and drops toward its column's hem value. For
                // side -1 the column lookup is reversed (12 - i), so the hem profile is mirrored
                // too.
                float crestY=Mathf.Lerp(-.025f,crestDrop[side==1?i:12-i],t);
                // Three shallow bands across the width.
                float band=Mathf.Sin(u*Mathf.PI*3+.3f)*.027f+Mathf.Sin(u*Mathf.PI)*.018f;
                // The two panels use opposite z signs, placing the panel with `back` true
                // behind the hip and the other in front.
                float front=(back?-1:1)*(Mathf.Lerp(.115f,.180f,t)+band*(.30f+t));
                // x runs from the inner width to the outer width and takes the sign of side; on
                // the front panel at the hem, u = 0 gives .170 and u = 1 gives .345.
                points.Add(new Vector3(side*Mathf.Lerp(width,outer,u),crestY,front));
              }
              // Five rows of 12 cells; a and b are adjacent points in one row, and c and d sit
              // directly below them.
              for(int row=0;row<5;row++)for(int i=0;i<12;i++){
                int a=baseIndex+row*13+i, b=a+1, c=a+13, d=c+1;
                // Each cell gets two triangles in one winding and the same two reversed, so the
                // cloth shows from both sides: 4 triangles × 60 cells × 2 panels = 480 triangles.
                tris.AddRange(new[]{a,c,d,a,d,b, d,c,a, b,d,a});
              }
            }
            // Unroll triangles so no vertex is shared between facets.
            var unique=new List<Vector3>(); var uniqueTris=new List<int>();
            // The 1440 indices become 1440 separate vertices, so RecalculateNormals gives each
            // facet its own flat normal.
            foreach(var oldIndex in tris){ uniqueTris.Add(unique.Count); unique.Add(points[oldIndex]); }
            points=unique; tris=uniqueTris;

            // Bone names such as SynthCoatR.0; the hem decals below look up the ".2" bone by this
            // name.
            string prefix="SynthCoat"+(side==1?"R":"L")+".";
            var heights=new[]{-.025f,-.280f,-.530f}; // heights of the three coat bones
            var bones=new Transform[3];
            for(int i=0;i<3;i++)
            {
              // Each bone is parented to the one before it, forming a chain from the hip downward.
              bones[i]=SynthGeometry.Root(i==0?root:bones[i-1],prefix+i,Vector3.zero,Quaternion.identity);
              // The position is set in world space after parenting; all three bones lie at x =
              // side*.26 in root space, at the heights listed in heights.
              bones[i].position=root.TransformPoint(new Vector3(side*.260f,heights[i],0));
            }
            var objectRoot=SynthGeometry.Root(root,"LongSplitCoat",Vector3.zero,Quaternion.identity);
            // Mesh vertices are in the space of objectRoot, a child of root created with zero
            // offset.
            var mesh=new Mesh{name="LongSplitCoat"}; mesh.vertices=points.ToArray(); mesh.triangles=tris.ToArray();
            var uvs=new Vector2[points.Count]; var weights=new BoneWeight[points.Count];
            // UVs are the point's x and y, so the texture is projected flat across the coat.
            for(int i=0;i<points.Count;i++){ uvs[i]=new Vector2(points[i].x,points[i].y);
              float y=points[i].y;
              // At y == heights[1], both branches give bone 1 full weight, so the blend is
              // continuous. Worked example: y = -.15 gives t = .125/.255 ≈ .49, so about .51 on
              // bone 0 and .49 on bone 1. Hem points below -.53 clamp to bone 2 only.
              if(y>=heights[1])
              {
                // Between the top two bone heights, the weight moves linearly from bone 0 to bone
                // 1.
                float t=Mathf.Clamp01((heights[0]-y)/(heights[0]-heights[1]));
                weights[i]=new BoneWeight{boneIndex0=0,weight0=1-t,boneIndex1=1,weight1=t};
              }
              else
              {
                // Below heights[1], the weight moves from bone 1 to bone 2.
                float t=Mathf.Clamp01((heights[1]-y)/(heights[1]-heights[2]));
                weights[i]=new BoneWeight{boneIndex0=1,weight0=1-t,boneIndex1=2,weight1=t};
              }
            }
            mesh.uv=uvs; mesh.boneWeights=weights;
            var bindposes=new Matrix4x4[3];
            // Each bindpose maps mesh space into the bone's current local space, so the pose at
            // this moment becomes the rest pose of the tail.
            for(int i=0;i<bindposes.Length;i++) bindposes[i]=bones[i].worldToLocalMatrix*objectRoot.localToWorldMatrix;
            mesh.bindposes=bindposes; mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var renderer=objectRoot.gameObject.AddComponent<SkinnedMeshRenderer>();
            // rootBone is the top chain bone; the renderer's bones order matches the 0–2 indices
            // in the weights.
            renderer.sharedMesh=mesh; renderer.bones=bones; renderer.rootBone=bones[0];
            renderer.sharedMaterial=SynthGeometry.Cloth; renderer.updateWhenOffscreen=true;
            renderer.shadowCastingMode=ShadowCastingMode.On;

            // Two stitched leather patches sealing the strip torn away from the hem.
            foreach(int hemSide in new[]{-1,1})
            {
              // One patch in front (z = .174) and one behind (z = -.174), near the outer hem edge.
              float z=hemSide*.174f;
              SynthGeometry.Box(root,"RepairedHemPatch",new Vector3(side*.267f,-.610f,z),
                new Vector3(.031f,.075f,.007f),Lining,Quaternion.Euler(0,0,side*12));
              for(int stitch=0;stitch<5;stitch++)
              {
                // Five stitches step .007 outward across each patch, tilted 18° compared with the
                // patch's 12°.
                SynthGeometry.Box(root,"HemStitch",
                  new Vector3(side*(.252f+stitch*.007f),-.590f,z+hemSide*.006f),
                  new Vector3(.003f,.013f,.003f),Leather,Quaternion.Euler(0,0,side*18));
              }
            }
            // Looks up the lowest chain bone by the name built from the prefix.
            var attach=SynthModel.Find(root,"SynthCoat"+(side==1?"R":"L")+".2");
            // When that bone is found, every patch and stitch is reparented to it with world
            // positions kept, so the decals swing with the hem. The children are copied into a
            // list before any reparenting is done.
            if(attach)
              foreach(var decal in new List<Transform>(root.GetComponentsInChildren<Transform>(true)))
                if(decal.name=="RepairedHemPatch" || decal.name=="HemStitch") decal.SetParent(attach,true);
            // The caller stores this root on the SynthModel.
            return root;
        }
        /// <summary>Per-part clothier with exact bind-pose armor and quilting.</summary>
        private sealed class Tailor
        {
            /// <summary>
            /// The model whose local space every Point and vertex is expressed in.
            /// </summary>
            private readonly Transform model;
            /// <summary>
            /// Distinct bones in first-request order; a bone's index here is what BoneWeight
            /// entries refer to, and Finish passes this list as renderer.bones.
            /// </summary>
            private readonly List<Transform> bones=new List<Transform>();
            /// <summary>
            /// vertices and weights grow in step, three entries per emitted triangle.
            /// </summary>
            private readonly List<Vector3> vertices=new List<Vector3>();
            private readonly List<BoneWeight> weights=new List<BoneWeight>();
            private readonly List<Material> materials=new List<Material>();
            /// <summary>
            /// One index list per entry in materials, matched by position.
            /// </summary>
            private readonly List<List<int>> triangles=new List<List<int>>();
            /// <summary>
            /// Scale and ScaleOrigin are applied inside Tri to every vertex emitted while Scale is
            /// not 1.
            /// </summary>
            public float Scale=1f; public Vector3 ScaleOrigin;
            public Tailor(Transform root){model=root;}
            /// <summary>
            /// Repeated requests for the same bone return the same index because IndexOf finds the
            /// existing entry; a missing bone throws and stops the build.
            /// </summary>
            public int Bone(string name){var t=SynthModel.Find(model,name); if(!t)throw new System.InvalidOperationException("Synth outfit needs humanoid bone "+name);
              int i=bones.IndexOf(t); if(i<0){i=bones.Count;bones.Add(t);} return i;}
            /// <summary>
            /// Reads the bone's current world position and converts it to model-local space.
            /// </summary>
            public Vector3 Point(int bone)=>model.InverseTransformPoint(bones[bone].position);
            /// <summary>
            /// Rigid binding: all influence goes to one bone.
            /// </summary>
            public BoneWeight W(int bone)=>new BoneWeight{boneIndex0=bone,weight0=1};
            /// <summary>
            /// A blend where t = 0 means fully a and t = 1 means fully b; for example, t = .25
            /// gives .75 on a and .25 on b.
            /// </summary>
            public BoneWeight W(int a,int b,float t)=>new BoneWeight{boneIndex0=a,weight0=1-t,boneIndex1=b,weight1=t};
            /// <summary>
            /// The first use of a material appends it and gives it an empty triangle list, keeping
            /// materials and triangles aligned.
            /// </summary>
            private int MaterialIndex(Material mat){int i=materials.IndexOf(mat);if(i<0){i=materials.Count;materials.Add(mat);triangles.Add(new List<int>());}return i;}
            /// <summary>
            /// A single-weight triangle; both adds the reversed winding so it shows from either
            /// side.
            /// </summary>
            public void Triangle(Vector3 a,Vector3 b,Vector3 c,BoneWeight weight,Material mat,bool both=false)
            { Tri(a,b,c,weight,weight,weight,mat); if(both)Tri(c,b,a,weight,weight,weight,mat); }
            private void Tri(Vector3 a,Vector3 b,Vector3 c,BoneWeight wa,BoneWeight wb,BoneWeight wc,Material mat)
            {
              // Scaling happens here and leaves the bone weights untouched, so shrunk geometry
              // still follows the same bones.
              if(Scale!=1){a=ScaleOrigin+(a-ScaleOrigin)*Scale;b=ScaleOrigin+(b-ScaleOrigin)*Scale;c=ScaleOrigin+(c-ScaleOrigin)*Scale;}
              int start=vertices.Count;
              vertices.Add(a);vertices.Add(b);vertices.Add(c);weights.Add(wa);weights.Add(wb);weights.Add(wc);
              // Every triangle gets three fresh vertices; none are shared.
              triangles[MaterialIndex(mat)].AddRange(new[]{start,start+1,start+2});
            }
            /// <summary>
            /// a and b take the top weight and c and d the bottom weight, so callers list the two
            /// top corners first.
            /// </summary>
            public void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,BoneWeight top,BoneWeight bottom,Material mat,bool both=false)
            {
              // Optionally emit both windings so the quad is visible from either side.
              Tri(a,b,c,top,top,bottom,mat);
              Tri(a,c,d,top,bottom,bottom,mat);
              if(both)
              {
                Tri(c,b,a,bottom,top,top,mat);
                Tri(d,c,a,bottom,bottom,top,mat);
              }
            }
            /// <summary>
            /// Fans the rim around centre with double-sided triangles. Triangle i uses alt when i
            /// is a multiple of 3, so a five- or six-point rim gets alt on triangles 0 and 3.
            /// </summary>
            public void Plate(Vector3[] rim,Vector3 centre,BoneWeight weight,Material mat,Material alt)
            {for(int i=0;i<rim.Length;i++)Triangle(rim[i],rim[(i+1)%rim.Length],centre,weight,i%3==0?alt:mat,true);}
            public void PyramidPlate(Vector3[] p,BoneWeight weight,Material mat,Material alt)
            {for(int i=0;i<4;i++)Triangle(p[i],p[(i+1)%4],p[4],weight,i==0?alt:mat,true);}
            /// <summary>
            /// The weights change only from ring to ring; every vertex in a ring shares that ring's
            /// weight.
            /// </summary>
            public void Loft(Vector3[] centres,Vector2[] radii,BoneWeight[] boneWeights,int count,Material mat)
            {
              // Rings lie in the horizontal XZ plane, so lofts suit vertical runs. centres, radii
              // and boneWeights must have equal length, with at least two entries; centres run
              // upward, so the faces point outward.
              var rings=new Vector3[centres.Length,count];
              // Vertices are offset half a step from the +x axis; with count 10 the first sits at
              // 18° and the rest follow every 36°.
              for(int r=0;r<centres.Length;r++)for(int i=0;i<count;i++)
              {float a=(i+.5f)*Mathf.PI*2/count; rings[r,i]=centres[r]+new Vector3(Mathf.Cos(a)*radii[r].x,0,Mathf.Sin(a)*radii[r].y);}
              for(int r=0;r<centres.Length-1;r++)for(int i=0;i<count;i++)
                RingQuad(rings[r,i],rings[r+1,i],rings[r+1,(i+1)%count],rings[r,(i+1)%count],boneWeights[r],boneWeights[r+1],mat);
            }
            /// <summary>
            /// Builds a tapered tube from a to b with three rings, elliptical radii interpolated
            /// from top to bottom, and weights blended from bone first to bone last; passing the
            /// same bone twice makes it rigid.
            /// </summary>
            public void Tube(Vector3 a,Vector3 b,Vector2 top,Vector2 bottom,int first,int last,Material mat,int count=8)
            {
              // right is perpendicular to both the tube axis and world forward, and up completes
              // the frame around the axis.
              var axis=(b-a).normalized; var right=Vector3.Cross(axis,Vector3.forward).normalized;
              // When the axis runs along forward, the cross product is near zero, so world right
              // is used instead.
              if(right.sqrMagnitude<.01f)right=Vector3.right; var up=Vector3.Cross(right,axis).normalized;
              var rings=new Vector3[3,count];
              for(int r=0;r<3;r++)
              {
                // Rings sit at t = 0, .5 and 1; the middle ring uses the average radii and carries
                // a 50/50 weight between the two bones.
                float t=r*.5f; var p=Vector2.Lerp(top,bottom,t);
                for(int i=0;i<count;i++){float angle=(i+.5f)*Mathf.PI*2/count;
                  rings[r,i]=Vector3.Lerp(a,b,t)+right*Mathf.Cos(angle)*p.x+up*Mathf.Sin(angle)*p.y;}
              }
              // Interpolate influence along the tube rather than leaving sleeves locked to one bone.
              for(int r=0;r<2;r++)for(int i=0;i<count;i++)
                RingQuad(rings[r,i],rings[r+1,i],rings[r+1,(i+1)%count],rings[r,(i+1)%count],W(first,last,r*.5f),W(first,last,(r+1)*.5f),mat);
            }
            /// <summary>
            /// Unlike Quad, a and d lie on the top ring and b and c on the ring below, which is why
            /// the weights are assigned in this order.
            /// </summary>
            private void RingQuad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,BoneWeight top,BoneWeight bottom,Material mat)
            {
              // Ring faces point outward, so only one winding is emitted.
              Tri(a,b,c,top,bottom,bottom,mat); Tri(a,c,d,top,bottom,top,mat);
            }
            /// <summary>
            /// A flat, double-sided ribbon of the given width from a to b, turned sideways by a
            /// cross product with world forward.
            /// </summary>
            public void Strap(Vector3 a,Vector3 b,float width,BoneWeight top,BoneWeight bottom,Material mat)
            {
              var across=Vector3.Cross(b-a,Vector3.forward).normalized*width*.5f;
              Quad(a-across,a+across,b+across,b-across,top,bottom,mat,true);
            }
            /// <summary>
            /// An axis-aligned, single-sided box with every vertex on one weight.
            /// </summary>
            public void Box(Vector3 center,Vector3 size,BoneWeight weight,Material mat)
            {
              var p=new Vector3[8];
              // Bits 0, 1 and 2 of the corner index choose the -/+ half size on x, y and z; corner
              // 5 (binary 101) is (+.5, -.5, +.5) times size.
              for(int i=0;i<8;i++)p[i]=center+Vector3.Scale(size,new Vector3((i&1)==0?-.5f:.5f,(i&2)==0?-.5f:.5f,(i&4)==0?-.5f:.5f));
              // The corner order of each face sets its winding for the single-sided Quad calls
              // below.
              int[,] faces={{0,2,3,1},{4,5,7,6},{0,1,5,4},{2,6,7,3},{0,4,6,2},{1,3,7,5}};
              for(int f=0;f<6;f++)Quad(p[faces[f,0]],p[faces[f,1]],p[faces[f,2]],p[faces[f,3]],weight,weight,mat);
            }
            /// <summary>
            /// Outline points are (x, z) pairs around origin; the sole is .060 below origin, and
            /// the walls rise to a cap fanned to a point above origin.
            /// </summary>
            public void Boot(Vector3 origin,BoneWeight weight,Material leather,Material cap)
            {
              var outline=new[]{new Vector2(-.040f,-.090f),new Vector2(.040f,-.090f),new Vector2(.065f,-.060f),
                new Vector2(.065f,.160f),new Vector2(.040f,.200f),new Vector2(-.040f,.200f),new Vector2(-.065f,.160f),new Vector2(-.065f,-.060f)};
              var sole=new Vector3[outline.Length]; var top=new Vector3[outline.Length];
              for(int i=0;i<outline.Length;i++){
                sole[i]=origin+new Vector3(outline[i].x,-.060f,outline[i].y);
                // The toe sits lower than the heel cuff.
                top[i]=origin+new Vector3(outline[i].x,outline[i].y>.100f?.018f:.110f,outline[i].y);
              }
              for(int i=0;i<outline.Length;i++)
              {
                // The modulo joins the last outline point back to the first, closing the wall.
                int next=(i+1)%outline.Length;
                Quad(sole[i],top[i],top[next],sole[next],weight,weight,leather);
                // The four fan triangles that start at an outline point with z above .100 (indices
                // 3 to 6) use cap; the rest use leather.
                Triangle(top[i],origin+new Vector3(0,.110f,.015f),top[next],weight,outline[i].y>.100f?cap:leather);
              }
            }
            /// <summary>
            /// Creates one child object per material, each with its own mesh and
            /// SkinnedMeshRenderer sharing the same bone array.
            /// </summary>
            public void Finish(string name)
            {
              var root=SynthGeometry.Root(model,name,Vector3.zero,Quaternion.identity);
              for(int m=0;m<materials.Count;m++)
              {
                var objectRoot=SynthGeometry.Root(root,"SynthTailored_"+materials[m].name,Vector3.zero,Quaternion.identity);
                var mesh=new Mesh{name=objectRoot.name}; var mv=new List<Vector3>(); var mw=new List<BoneWeight>(); var mt=new List<int>();
                // Copies just this material's vertices and weights, renumbering the indices from
                // zero.
                foreach(int old in triangles[m]){ mt.Add(mv.Count); mv.Add(vertices[old]); mw.Add(weights[old]); }
                mesh.vertices=mv.ToArray(); mesh.boneWeights=mw.ToArray(); mesh.SetTriangles(mt,0);
                var bindposes=new Matrix4x4[bones.Count];
                // Bindposes are taken now, so the pose the garments were measured in becomes their
                // rest pose.
                for(int i=0;i<bindposes.Length;i++) bindposes[i]=bones[i].worldToLocalMatrix*objectRoot.localToWorldMatrix;
                mesh.bindposes=bindposes; mesh.RecalculateNormals(); mesh.RecalculateBounds();
                var renderer=objectRoot.gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh=mesh; renderer.sharedMaterial=materials[m]; renderer.bones=bones.ToArray();
                // The renderers use the pelvis as their root bone, and all of them share the full
                // bone array, so every material group can reference any collected bone.
                renderer.rootBone=SynthModel.Find(model,"pelvis"); renderer.updateWhenOffscreen=true;
                // Fixed bounds large enough to cover the outfit in every pose.
                renderer.localBounds=new Bounds(new Vector3(0,1,0),new Vector3(2.5f,3.0f,2.0f));
                renderer.shadowCastingMode=ShadowCastingMode.On;
              }
            }
        }
    }
}
