/*
 * Adds render-time secondary motion to bone chains such as a tail or cloak, running after scripts
 * with a lower execution order. Start walks each named root down through children that share its
 * name prefix, stores their local pose and a virtual tip point, and collects capsule colliders
 * from pairs of names. Each LateUpdate, RestPose resets the bones to the stored pose plus an
 * optional wag or droop swing and records target positions. A Verlet step then moves the points
 * toward those targets under gravity, wind, length and capsule constraints. Finally each bone is
 * rotated to aim at its simulated next point.
 */
using UnityEngine;

namespace SynthSurvivor
{
    // Render-only follow-through for Synth's tail and cloak.
    [DefaultExecutionOrder(9800)]
    public sealed class SynthCloth : MonoBehaviour
    {
        /// <summary>
        /// Colliders are read in pairs, each pair naming the two ends of a capsule. A pair is
        /// dropped if either bone is not found, and an odd trailing name is ignored.
        /// </summary>
        public string[] Roots = new string[0], Colliders = new string[0];
        public float Stiffness = .055f, Damping = .10f, Gravity = .55f, ColliderRadius = .12f, Thickness = .03f;
        public float TipLength = .22f, Wind = .0015f;
        public float Wag, Droop;   // feral tail pose weights
        private float wagPhase, droopPhase, seed;

        private sealed class Chain
        {
            public Transform[] Bones;
            public Vector3[] LocalPos;
            public Quaternion[] LocalRot;
            public Vector3 TipLocal;
            /// <summary>
            /// P, Prev and Rest hold one point per bone plus one for the tip, so they have n+1
            /// entries. Len has one entry per segment.
            /// </summary>
            public Vector3[] P, Prev, Rest;
            public float[] Len;
            public bool Ready;
        }
        private readonly System.Collections.Generic.List<Chain> chains = new System.Collections.Generic.List<Chain>();
        private readonly System.Collections.Generic.List<Transform> colliders = new System.Collections.Generic.List<Transform>();

        private void Start()
        {
            seed = Random.value * 100f;
            foreach (var root in Roots)
            {
                var first = SynthModel.Find(transform, root);
                if (!first) continue;
                // The prefix is the root name up to and including its last '.', so "Tail.1"
                // follows children starting with "Tail.". With no '.' the prefix is empty and the
                // first child is followed at every level.
                string prefix = root.Substring(0, root.LastIndexOf('.') + 1);
                var bones = new System.Collections.Generic.List<Transform> { first };
                Transform next = first;
                while (true)
                {
                    Transform child = null;
                    foreach (Transform c in next) if (c.name.StartsWith(prefix)) { child = c; break; }
                    if (!child) break;
                    bones.Add(child);
                    next = child;
                }
                var ch = new Chain { Bones = bones.ToArray() };
                int n = bones.Count;
                ch.LocalPos = new Vector3[n]; ch.LocalRot = new Quaternion[n];
                for (int i = 0; i < n; i++) { ch.LocalPos[i] = bones[i].localPosition; ch.LocalRot[i] = bones[i].localRotation; }
                var tipDir = n > 1 ? bones[n-1].InverseTransformDirection(bones[n-1].position - bones[n-2].position).normalized
                                   : bones[0].InverseTransformDirection(Vector3.down);
                // Dividing by the last bone's Y scale makes the tip stick out about TipLength in
                // world units even though it is stored in local space.
                ch.TipLocal = tipDir * (TipLength / Mathf.Max(.001f, bones[n-1].lossyScale.y));
                ch.P = new Vector3[n+1]; ch.Prev = new Vector3[n+1]; ch.Rest = new Vector3[n+1]; ch.Len = new float[n];
                chains.Add(ch);
            }
            for (int i = 0; i + 1 < Colliders.Length; i += 2)
            {
                var a = SynthModel.Find(transform, Colliders[i]);
                var b = SynthModel.Find(transform, Colliders[i+1]);
                if (a && b) { colliders.Add(a); colliders.Add(b); }
            }
        }

        /// <summary>
        /// Resets every bone to the pose captured in Start, so the previous frame's simulated
        /// rotations never accumulate.
        /// </summary>
        private void RestPose(Chain ch)
        {
            int n = ch.Bones.Length;
            for (int i = 0; i < n; i++) { ch.Bones[i].localPosition = ch.LocalPos[i]; ch.Bones[i].localRotation = ch.LocalRot[i]; }
            if (Wag > .001f && n > 0)
            {
                // Wag yaws the first bone by up to 40°·Wag around the body's up axis, following
                // the wag phase, and pitches it by -18°·Wag.
                ch.Bones[0].rotation = Quaternion.AngleAxis(Mathf.Sin(wagPhase) * 40f * Wag, transform.up)
                                     * Quaternion.AngleAxis(-18f * Wag, transform.right) * ch.Bones[0].rotation;
            }
            if (Droop > .001f && n > 0)
            {
                ch.Bones[0].rotation = Quaternion.AngleAxis(Mathf.Sin(droopPhase) * FeralTune.TailWag.Value * Droop, transform.up)
                                     * Quaternion.AngleAxis(FeralTune.TailDroop.Value * Droop, transform.right) * ch.Bones[0].rotation;
            }
            for (int i = 0; i < n; i++) ch.Rest[i] = ch.Bones[i].position;
            // The tip target is the stored tip offset carried along by the last bone's rest pose.
            ch.Rest[n] = ch.Bones[n-1].TransformPoint(ch.TipLocal);
        }

        private void LateUpdate()
        {
            // Long frames are capped at 1/30 s so a hitch cannot fling the chain. At 60 fps s is
            // 1; at 30 fps it is 2.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 1f/30f); if (dt <= 0f) return;
            float s = dt * 60f;   // impulse factors are tuned at 60 Hz
            // The phases advance once a frame and are shared, so every chain swings in step.
            if (Wag > .001f) wagPhase += Time.deltaTime * (9f + 3f*Wag);
            if (Droop > .001f) droopPhase += Time.deltaTime * 2.4f;
            foreach (var ch in chains)
            {
                int n = ch.Bones.Length;
                RestPose(ch);
                // The chain snaps to rest on first use, or when the root has jumped more than 3
                // units since last frame (squared distance over 9). Segment lengths are measured
                // only here.
                if (!ch.Ready || (ch.P[0]-ch.Rest[0]).sqrMagnitude > 9f)
                {
                    for (int i = 0; i <= n; i++) { ch.P[i] = ch.Prev[i] = ch.Rest[i]; if (i>0) ch.Len[i-1] = Vector3.Distance(ch.Rest[i-1],ch.Rest[i]); }
                    ch.Ready = true;
                }
                // The root point is pinned to the animated bone; only points 1..n are simulated.
                ch.P[0] = ch.Rest[0]; ch.Prev[0] = ch.Rest[0];
                var wind = new Vector3(Mathf.PerlinNoise(seed, Time.time*.7f)-.5f, 0, Mathf.PerlinNoise(seed+3f, Time.time*.6f)-.5f) * Wind;
                for (int i = 1; i <= n; i++)
                {
                    var vel = (ch.P[i]-ch.Prev[i]) * (1f-Damping); ch.Prev[i] = ch.P[i];
                    // Droop scales gravity up to four times at Droop 1. Wind is Perlin noise
                    // centred near zero on X and Z, scaled by Wind and by s.
                    ch.P[i] += vel + Vector3.down * (9.81f*Gravity*(1f+3f*Droop) * dt*dt) + wind*s;
                    // Pulls the point toward its rest target by a clamped fraction. With the
                    // default stiffness that is .055 at 60 Hz and .11 at 30 Hz, plus .16·Droop.
                    ch.P[i] += (ch.Rest[i]-ch.P[i]) * Mathf.Clamp01((Stiffness + .16f*Droop) * s);
                    var dirP = ch.P[i]-ch.P[i-1]; float len = ch.Len[i-1];
                    // Restores the stored segment length from the parent point. A near-zero
                    // direction falls back to straight down.
                    ch.P[i] = ch.P[i-1] + (dirP.sqrMagnitude>1e-8f ? dirP.normalized : Vector3.down)*len;
                    for (int k = 0; k+1 < colliders.Count; k += 2)
                    {
                        var a = colliders[k].position; var b = colliders[k+1].position; var ab = b-a;
                        // t is the closest point on the capsule's segment, clamped to its ends.
                        // Points nearer than (ColliderRadius+Thickness) times the body's Y scale
                        // (.15 at unit scale) are pushed out to that distance.
                        var t = Mathf.Clamp01(Vector3.Dot(ch.P[i]-a,ab) / Mathf.Max(1e-6f,ab.sqrMagnitude));
                        var q = a + ab*t; var away = ch.P[i]-q; float min = (ColliderRadius+Thickness)*transform.lossyScale.y;
                        if (away.sqrMagnitude < min*min) ch.P[i] = q + (away.sqrMagnitude>1e-8f ? away.normalized : transform.forward)*min;
                    }
                }
                // Bones are aimed parent first, so each child's position already reflects its
                // parent's new rotation when it is read.
                for (int i = 0; i < n; i++)
                {
                    var b = ch.Bones[i]; b.localPosition = ch.LocalPos[i]; b.localRotation = ch.LocalRot[i];
                    var end = i+1 < n ? ch.Bones[i+1].position : b.TransformPoint(ch.TipLocal);
                    var from = end-b.position; var to = ch.P[i+1]-b.position;
                    if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f) b.rotation = Quaternion.FromToRotation(from,to) * b.rotation;
                }
            }
        }
    }
}
