/*
 * Stages a timed ground-strike spectacle at a point. A greatsword drops from above, four smaller
 * swords fly in at staggered delays, and a final burst follows, after which the swords shrink and
 * the host object destroys itself. Create builds every piece up front, hiding the small swords,
 * and Update drives everything from the time elapsed since creation. Once-flags make each impact's
 * shake and effects fire a single time. With four set, the greatsword, its guide line and its
 * landing are skipped, so only the small swords and the burst play.
 */
namespace SynthSurvivor;

using System;
using System.IO;
using EntityStates;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

public sealed class SynthBladeMonument : MonoBehaviour
{
    /// <summary>
    /// Multiplier applied to every distance and size below, so 21f * K places the greatsword 31.5
    /// units up.
    /// </summary>
    public const float K = 1.5f;
    /// <summary>
    /// The timings are seconds since Create. The greatsword lands at 0.35. The small swords launch
    /// from 0.47, each 0.045 later than the last, and fly for 0.13. The burst comes at 0.86.
    /// </summary>
    public const float BigFall = 0.35f;
    public const float SmallStart = 0.47f;
    public const float SmallStep = 0.045f;
    public const float SmallFlight = 0.13f;
    public const float BurstAt = 0.86f;
    private Vector3 target;
    private float began;
    private Transform big;
    private bool cracked, burst;
    private LineRenderer ray;
    private bool four;
    private readonly Transform[] small = new Transform[4];
    private readonly Vector3[] from = new Vector3[4], to = new Vector3[4];
    private readonly float[] delay = new float[4];
    private readonly bool[] landed = new bool[4];

    public static void Create(Vector3 point, bool four = false) { GameObject host = new GameObject("SynthBladeMonument"); SynthBladeMonument monument = host.AddComponent<SynthBladeMonument>(); monument.target = point; monument.began = Time.time; monument.four = four;
        // The greatsword starts 21 * K above the point, flipped upside down, which matches the
        // start height Update computes at progress zero.
        monument.big = SynthVisuals.Sword(host.transform, "Greatsword", point + Vector3.up * 21f * K, Quaternion.Euler(180f, 0f, 0f), 9.75f);
        if (four) monument.big.gameObject.SetActive(false);
        // The four spokes sit 90 degrees apart from a random base angle, and each is jittered by
        // up to 12 degrees so the pattern is never perfectly square.
        float spin = UnityEngine.Random.Range(0f, 90f);
        for (int index = 0; index < 4; index++)
        {
            float angle = (spin + index * 90 + UnityEngine.Random.Range(-12f, 12f)) * Mathf.Deg2Rad;
            Vector3 spoke = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // The footprint lies 0.525 units from the point, on the side opposite the spoke, and
            // 1.05 units below it. The fall direction tilts downward and inward, and the sword
            // stops 8.25 units short of the footprint along that line, after a 15-unit flight.
            Vector3 footprint = point - spoke * 0.35f * K - Vector3.up * 0.7f * K;
            Vector3 fall = (-spoke * 0.75f + Vector3.down).normalized;
            monument.to[index] = footprint - fall * 5.5f * K;
            monument.from[index] = monument.to[index] - fall * 10f * K;
            // For example, sword 3 launches at 0.47 + 3 * 0.045 = 0.605 plus up to 0.012, so it
            // lands by about 0.747, before the burst.
            monument.delay[index] = SmallStart + index * SmallStep + UnityEngine.Random.Range(0f, 0.012f);
            monument.small[index] = SynthVisuals.Sword(host.transform, "CrossSword" + index, monument.from[index], Quaternion.FromToRotation(Vector3.down, (monument.to[index] - monument.from[index]).normalized) * Quaternion.Euler(180f, 0f, 0f), 6.75f);
            // Each small sword stays hidden until Update reaches its delay and shows it.
            monument.small[index].gameObject.SetActive(false);
            Transform trailtip = new GameObject("Trail").transform; trailtip.SetParent(monument.small[index], false); trailtip.localPosition = Vector3.zero; TrailRenderer smear = trailtip.gameObject.AddComponent<TrailRenderer>(); smear.time = 0.18f; smear.startWidth = 0.75f; smear.endWidth = 0f;
            smear.sharedMaterial = SynthAirSlash.Material; Gradient smearcolor = new Gradient(); smearcolor.SetKeys(new[] { new GradientColorKey(new Color(0.95f,0.8f,1f),0), new GradientColorKey(new Color(0.5f,0.12f,1f),1) }, new[] { new GradientAlphaKey(0.9f,0), new GradientAlphaKey(0,1) }); smear.colorGradient = smearcolor;
        }
        monument.ray = host.AddComponent<LineRenderer>(); monument.ray.positionCount = 2; monument.ray.startWidth = 0.24f; monument.ray.endWidth = 0.04f; monument.ray.sharedMaterial = SynthVisuals.Glow;
        SynthTint.Apply(host); }

    private void Update()
    {
        float elapsed = Time.time - began;
        if (big && big.gameObject.activeSelf)
        {
            float progress = Mathf.Clamp01(elapsed / BigFall);
            // Height is (7.1 + 14 * (1 - p²)) * K. It starts at 31.5 and ends at 10.65, and the
            // squared progress makes the fall speed up. At p = 0.5 the height is about 26.4.
            big.position = target + Vector3.up * (7.1f + 14f * (1f - progress * progress)) * K;
        }
        // The guide line shows only while the greatsword is falling, and never in the four-sword
        // mode.
        ray.enabled = elapsed < BigFall && !four;
        ray.SetPosition(0, target + Vector3.up * 24f * K); ray.SetPosition(1, target);
        // The cracked, landed and burst flags make each impact fire once, although Update runs
        // every frame. Without the greatsword there is no landing to play.
        if (elapsed >= BigFall && !cracked && !four)
        {
            cracked = true; Quake(target, 8f, 0.5f); SynthFireball.Impact(target); SynthVisuals.Impact(target);
            SynthDomeBlast.Create(target, 6.75f, 0.45f);
            SynthMagicFx.Flames(transform, SynthMagicFx.Ground(target), 2.6f * K, 90f, 1f);
            Util.PlaySound("Play_grandparent_attack1_boulderLarge_impact", gameObject);
        }
        for (int index = 0; index < 4; index++)
        {
            // local is negative before a sword's delay and reaches 1 when it lands. Squaring it
            // accelerates the flight, and the clamp holds the sword at its end point afterwards.
            float local = (elapsed - delay[index]) / SmallFlight;
            if (local < 0f) continue;
            small[index].gameObject.SetActive(true);
            small[index].position = Vector3.Lerp(from[index], to[index], Mathf.Clamp01(local * local));
            if (local >= 1f && !landed[index])
            {
                landed[index] = true; Quake(to[index], 3f, 0.18f); SynthVisuals.Impact(to[index]);
                SynthAirSlash.Create(to[index], 2.2f * K);
            }
        }
        if (elapsed >= BurstAt && !burst)
        {
            burst = true; Quake(target, 12f, 0.6f); SynthFireball.Impact(target);
            // Ten slashes scatter within 8.25 units of the point, 0.4 to 2.5 units up, each with a
            // random size between 2.5 and 5.
            for (int index = 0; index < 10; index++) { Vector2 spoke = UnityEngine.Random.insideUnitCircle * 5.5f * K; SynthAirSlash.Create(target + new Vector3(spoke.x, UnityEngine.Random.Range(0.4f, 2.5f), spoke.y), UnityEngine.Random.Range(2.5f, 5f)); }
            SynthImpactPulse.Create(target);
            SynthDomeBlast.Create(target, 12.75f, 0.6f);
        }
        if (elapsed > BurstAt + 0.15f)
        {
            // fade runs from 1 down to 0 between 1.01 and 1.46 seconds. At full value, 6.5 * K and
            // 4.5 * K equal the 9.75 and 6.75 sizes Create passed.
            float fade = Mathf.Clamp01(1f - (elapsed - BurstAt - 0.15f) / 0.45f);
            if (big) big.localScale = Vector3.one * 6.5f * K * fade;
            for (int index = 0; index < 4; index++) small[index].localScale = Vector3.one * 4.5f * K * fade;
        }
        // The host is removed at 1.56 seconds, after the fade has finished.
        if (elapsed > BurstAt + 0.7f) { Destroy(gameObject); }
    }

    private static void Quake(Vector3 at, float amplitude, float duration) { try
        {
            // The wave amplitude is 0.12 times the given strength and the radius is four times it,
            // so the burst's 12 gives 1.44 and 48. Any exception is swallowed so a failed shake
            // cannot interrupt Update.
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(at, new Wave { amplitude = amplitude * 0.12f, frequency = 28f, cycleOffset = 0f }, duration, amplitude * 4f, true);
        } catch { } }

    /// <summary>
    /// Draws count glowing cracks radiating evenly from the target, each with four points spaced
    /// step apart. The points alternate 0.06 radians to each side of the crack's angle, giving a
    /// zigzag.
    /// </summary>
    private void Cracks(int count, float step)
    {
        for (int crack = 0; crack < count; crack++)
        {
            LineRenderer line = new GameObject("GroundCrack" + crack).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false); line.useWorldSpace = true; line.positionCount = 4; line.startWidth = 0.13f; line.endWidth = 0.015f; line.sharedMaterial = SynthVisuals.Glow;
            float angle = crack * Mathf.PI * 2f / count + UnityEngine.Random.Range(-0.1f, 0.1f);
            for (int point = 0; point < 4; point++)
            {
                float length = point * step;
                float side = angle + (point % 2 == 0 ? 0.06f : -0.06f);
                Vector3 local = target + new Vector3(Mathf.Cos(side) * length, 0.075f, Mathf.Sin(side) * length);
                RaycastHit hit;
                // Each point is dropped onto world geometry by a ray cast from 5 units above,
                // reaching 12 units down. Where nothing is hit, it stays just above the target's
                // height.
                if (Physics.Raycast(local + Vector3.up * 5f, Vector3.down, out hit, 12f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    local = hit.point + Vector3.up * 0.075f;
                line.SetPosition(point, local);
            }
        }
    }
}
