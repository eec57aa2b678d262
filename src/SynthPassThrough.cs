/*
 * Lets a motor pass through enemy bodies for the length of one or more nested Begin/End pairs,
 * restoring its original collision layers when the last End arrives.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SynthSurvivor
{
    /// <summary>While sword states move you along directly, exclude enemy bodies from your movement collisions so dashes and rushes pass through them.</summary>
    public static class SynthPassThrough
    {
        private static readonly System.Collections.Generic.Dictionary<CharacterMotor, int> saved = new System.Collections.Generic.Dictionary<CharacterMotor, int>();
        private static readonly System.Collections.Generic.Dictionary<CharacterMotor, int> depth = new System.Collections.Generic.Dictionary<CharacterMotor, int>();

        public static void Begin(CharacterMotor m)
        {
            if (!m || m.Motor == null) return;
            depth.TryGetValue(m, out int d);
            // Only the outermost Begin saves layers: surf then dash gives depth 2, and the dash's
            // End leaves enemies excluded until the surf's End.
            if (d == 0) saved[m] = m.Motor.CollidableLayers.value;
            depth[m] = d + 1;
            m.Motor.CollidableLayers = saved[m] & ~LayerIndex.enemyBody.mask.value;
        }

        public static void End(CharacterMotor m)
        {
            if (!m || m.Motor == null) return;
            // An End without a matching Begin is ignored.
            if (!depth.TryGetValue(m, out int d)) return;
            d--;
            if (d <= 0)
            {
                depth.Remove(m);
                if (saved.TryGetValue(m, out int value))
                {
                    m.Motor.CollidableLayers = value;
                    saved.Remove(m);
                }
            }
            else depth[m] = d;
        }
    }
}
