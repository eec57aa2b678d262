/*
 * Makes violet copies of the game's basic Mage fire bolt projectile and its effects, registers
 * them as content, and plays a coloured impact with a brief light. Build clones the native
 * projectile and finds its ghost through the direct field, the address, or a private reference, in
 * that order. It recolours the ghost and halves its size, attaches SynthShot, and points the
 * controller only at the new ghost. Impact effects are cached per palette in Impacts and reused by
 * later builds. Purple rewrites materials, particle colours and lights, sharing one lazily built
 * colour ramp.
 */
using System;
using System.Reflection;
using EntityStates.Mage.Weapon;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace SynthSurvivor
{
    public static class SynthFireball
    {
        private const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static Texture2D ramp;
        public static float Duration = 0.6f;
        public static float Damage = 1.2f;
        /// <summary>
        /// There is one slot per palette. Build and ImpactPrefab index this array directly, so
        /// palette values outside 0 to 5 throw.
        /// </summary>
        public static readonly GameObject[] Impacts = new GameObject[6];

        public static GameObject ImpactPrefab
        {
            // Falls back to palette 0's impact when the current palette has none yet.
            get { return Impacts[SynthTint.Current] ?? Impacts[0]; }
        }

        public static SkillDef NativeSkill
        {
            // Loads the Mage body prefab on each access and returns the first variant of its
            // primary skill family.
            get { return LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MageBody").GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef; }
        }

        public static void LoadTiming()
        {
            Duration = 0.6f;
            Damage = 1.2f;
            // Resets the tunables and registers a description whose figures match them: 120 % from
            // Damage 1.2, and 0.6 seconds from Duration.
            SynthLocale.Add("SYNTH_PRIMARY_DESC", "Unbegrenzte violette Arkanbolzen mit Feuerball-Optik: <style=cIsDamage>120 % Schaden</style>, Proc 1,0. Kein Brennen. 0,6 Sekunden Wurfintervall vor Angriffstempo; keine Ladungen oder Nachladepause.");
        }

        public static GameObject Build(string name, bool echo)
        {
            return Build(name, echo, 0);
        }

        public static GameObject Build(string name, bool echo, int palette)
        {
            GameObject native = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MageFireboltBasic");
            // Falls back to the prefab field of a fresh fire-bolt entity state, and throws if
            // neither source yields a projectile.
            if (!native) native = new FireFireBolt().projectilePrefab;
            if (!native) throw new InvalidOperationException("Native Artificer fireball unavailable");

            // The projectile clone is registered for networking (true). The ghost and effect
            // clones further down pass false.
            GameObject projectile = PrefabAPI.InstantiateClone(native, name, true);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            GameObject nativeGhost = controller.ghostPrefab;
            if (!nativeGhost && controller.ghostPrefabAddress != null && controller.ghostPrefabAddress.RuntimeKeyIsValid())
                nativeGhost = Addressables.LoadAssetAsync<GameObject>(controller.ghostPrefabAddress).WaitForCompletion();
            if (!nativeGhost)
            {
                // When neither the direct field nor the address yields a ghost, the private
                // reference field is read by reflection and resolved synchronously.
                AssetOrDirectReference<GameObject> reference = (AssetOrDirectReference<GameObject>)typeof(ProjectileController).GetField("ghostAssetOrDirectReference", AnyMember).GetValue(controller);
                nativeGhost = reference.WaitForCompletion();
            }

            GameObject ghost = PrefabAPI.InstantiateClone(nativeGhost, name + "Ghost", false);
            Purple(ghost);
            SynthTint.Apply(ghost, palette);
            // The ghost is halved before BaseVisualScale records it, so SynthShot starts from the
            // halved size.
            ghost.transform.localScale *= 0.5f;

            SynthShot shot = projectile.AddComponent<SynthShot>();
            shot.IsEcho = echo;
            shot.BaseVisualScale = ghost.transform.localScale;
            SphereCollider sphere = projectile.GetComponent<SphereCollider>();
            // Without a sphere collider, 0.22 is used as the base radius.
            shot.BaseRadius = sphere ? sphere.radius : 0.22f;

            controller.ghostPrefab = ghost;
            // The address is cleared and the private reference overwritten so that no lookup path
            // can still resolve to the original ghost.
            controller.ghostPrefabAddress = null;
            AssetOrDirectReference<GameObject> direct = new AssetOrDirectReference<GameObject>();
            direct.directRef = ghost;
            typeof(ProjectileController).GetField("ghostAssetOrDirectReference", AnyMember).SetValue(controller, direct);

            ProjectileImpactExplosion explosion = projectile.GetComponent<ProjectileImpactExplosion>();
            if (explosion && explosion.impactEffect)
            {
                // Only the first Build for a palette clones and registers the explosion impact,
                // and later builds reuse it. Expired effects, by contrast, are cloned for every
                // build, named after the projectile.
                if (!Impacts[palette])
                {
                    Impacts[palette] = PrefabAPI.InstantiateClone(explosion.impactEffect, "SynthVioletFireImpact" + palette, false);
                    Purple(Impacts[palette]);
                    SynthTint.Apply(Impacts[palette], palette);
                    ContentAddition.AddEffect(Impacts[palette]);
                }
                explosion.impactEffect = Impacts[palette];
                if (explosion.expiredEffect)
                {
                    GameObject expired = PrefabAPI.InstantiateClone(explosion.expiredEffect, name + "Expired", false);
                    Purple(expired);
                    SynthTint.Apply(expired, palette);
                    ContentAddition.AddEffect(expired);
                    explosion.expiredEffect = expired;
                }
            }

            ProjectileSingleTargetImpact singleTarget = projectile.GetComponent<ProjectileSingleTargetImpact>();
            if (singleTarget && singleTarget.impactEffect)
            {
                GameObject hit = PrefabAPI.InstantiateClone(singleTarget.impactEffect, name + "Hit", false);
                Purple(hit);
                SynthTint.Apply(hit, palette);
                ContentAddition.AddEffect(hit);
                singleTarget.impactEffect = hit;
                // A single-target hit effect becomes the palette's shared impact only if no
                // explosion impact filled the slot first.
                if (!Impacts[palette]) Impacts[palette] = hit;
            }

            // Replaces any inherited damage type with plain damage tagged as coming from the
            // primary skill.
            projectile.GetComponent<ProjectileDamage>().damageType = new DamageTypeCombo { damageSource = DamageSource.Primary, damageType = RoR2.DamageType.Generic };
            ContentAddition.AddProjectile(projectile);
            return projectile;
        }

        private static void Purple(GameObject prefab)
        {
            if (!ramp)
            {
                ramp = new Texture2D(128, 8, TextureFormat.RGBA32, false);
                ramp.name = "SynthVioletFireRamp";
                ramp.wrapMode = TextureWrapMode.Clamp;
                // The first 70 % of the ramp runs from a transparent near-black to violet, and the
                // rest runs to near-white. At x = 64, t is about 0.504, which is 72 % of the way
                // through the first segment.
                for (int x = 0; x < 128; x++)
                {
                    float t = x / 127f;
                    Color color = t < 0.7f
                        ? Color.Lerp(new Color(0.06f, 0f, 0.15f, 0f), new Color(0.55f, 0.12f, 1f, 0.8f), t / 0.7f)
                        : Color.Lerp(new Color(0.55f, 0.12f, 1f, 0.8f), new Color(1f, 0.85f, 1f, 1f), (t - 0.7f) / 0.3f);
                    for (int y = 0; y < 8; y++) ramp.SetPixel(x, y, color);
                }
                ramp.Apply();
            }

            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int index = 0; index < materials.Length; index++)
                {
                    if (!materials[index]) continue;
                    // Each material is copied before tinting so the source prefab's shared
                    // materials stay unchanged.
                    materials[index] = new Material(materials[index]);
                    materials[index].name = "SynthViolet_" + materials[index].name;
                    foreach (string property in new[] { "_TintColor", "_Color", "_EmissionColor" })
                    {
                        if (materials[index].HasProperty(property))
                        {
                            Color original = materials[index].GetColor(property);
                            // The original's strongest channel, with a floor of 0.1, scales the
                            // violet while alpha is kept. For example, (0.2, 0.5, 0.3) gives 0.5,
                            // producing (0.35, 0.15, 0.5).
                            float brightness = Mathf.Max(0.1f, original.maxColorComponent);
                            Color tinted = new Color(0.7f, 0.3f, 1f, original.a);
                            tinted.r *= brightness;
                            tinted.g *= brightness;
                            tinted.b *= brightness;
                            materials[index].SetColor(property, tinted);
                        }
                    }
                    if (materials[index].HasProperty("_RemapTex")) materials[index].SetTexture("_RemapTex", ramp);
                }
                renderer.sharedMaterials = materials;
            }

            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                ParticleSystem.MinMaxGradient start = main.startColor;
                // Alpha is sampled at the middle of the start-colour range and reused for both new
                // colour ends.
                float alpha = start.Evaluate(0.5f, 0.5f).a;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.12f, 1f, alpha), new Color(1f, 0.8f, 1f, alpha));
                ParticleSystem.ColorOverLifetimeModule lifetime = particles.colorOverLifetime;
                if (lifetime.enabled)
                {
                    ParticleSystem.MinMaxGradient current = lifetime.color;
                    Gradient gradient = new Gradient();
                    gradient.SetKeys(
                        new[] { new GradientColorKey(new Color(1f, 0.85f, 1f), 0f), new GradientColorKey(new Color(0.45f, 0.08f, 1f), 1f) },
                        current.gradient != null ? current.gradient.alphaKeys : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                    lifetime.color = new ParticleSystem.MinMaxGradient(gradient);
                }
            }

            foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
                light.color = new Color(0.65f, 0.25f, 1f);
        }

        public static void Impact(Vector3 point)
        {
            if (ImpactPrefab)
                EffectManager.SpawnEffect(ImpactPrefab, new EffectData { origin = point, scale = 3f }, false);
            GameObject flash = new GameObject("SynthImpactFlash");
            flash.transform.position = point + Vector3.up * 2f;
            Light light = flash.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 11f;
            light.intensity = 3f;
            light.color = SynthTint.Palette.Map(new Color(0.7f, 0.3f, 1f));
            light.shadows = LightShadows.None;
            // The point light lasts 0.18 seconds, giving a brief flash 2 units above the hit.
            UnityEngine.Object.Destroy(flash, 0.18f);
        }
    }
}
