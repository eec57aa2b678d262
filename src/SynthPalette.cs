/*
 * Recolours Synth skins. SynthPalette turns any saturated colour into one fixed hue, scaling its
 * saturation and value and keeping its alpha; metal gets only a multiplicative tint. SynthTint
 * holds the palettes in skin order and makes per-palette copies of materials and remap ramps,
 * cached by instance id and palette. It also recolours line, trail, particle and light colours
 * under a root in place. Those in-place edits change the components themselves, so a set of
 * recoloured instance ids keeps them from being mapped twice. Use sets Current, and the
 * single-argument Apply overloads read it.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using UnityEngine;
using static UnityEngine.ParticleSystem;

namespace SynthSurvivor;

// Recolours a skin: material colours, the shader's remap ramp, particle, line and trail colours
// and light colours. Colours of low saturation (grey, white) are left alone. A skin may
// additionally tint its metallic parts: `Metal` multiplies onto their colours, `MetalVal`
// scales their value.
public sealed class SynthPalette
{
    public string Name;                 // suffix of the tinted copies' names
    public float Hue = -1f;             // -1: leave every colour alone
    public float Sat = 1f, Val = 1f;
    public Color Metal = Color.white;   // multiplied onto metal materials
    public float MetalVal = 1f;         // steel luminance beneath it

    public Color Map(Color c)
    {
        // A negative Hue, the default, makes Map the identity, which is how palette 0 leaves
        // everything as authored.
        if (Hue < 0f) return c;
        Color.RGBToHSV(c, out float h, out float s, out float v);
        if (s < 0.12f) return c;                            // near grey / white: untouched
        // The original hue is dropped, so every saturated colour lands on one hue. For example, s
        // 0.6 and v 0.8 under Frost (Sat 0.95, Val 1.05) become hue 0.52, s 0.57 and v 0.84. With
        // hdr true, a value above 1 may give components above 1 instead of being clamped.
        var o = Color.HSVToRGB(Hue, Mathf.Clamp01(s * Sat), v * Val, true);
        // The HSV round trip does not keep alpha, so it is copied back.
        o.a = c.a;
        return o;
    }

    // Metal is not hue-shifted, only multiplied by the metal tint and value.
    public Color MapMetal(Color c) => new Color(c.r * Metal.r * MetalVal, c.g * Metal.g * MetalVal,
                                                c.b * Metal.b * MetalVal, c.a);
}

public static class SynthTint
{
    /// <summary>
    /// The index is the skin index (see Of), and SynthSkins relies on 4 being Gold and 5 being
    /// Void. Palettes without a Metal colour keep white and MetalVal 1, so MapMetal leaves their
    /// metal unchanged.
    /// </summary>
    public static readonly SynthPalette[] Palettes =
    {
        new SynthPalette { Name = "Default" },
        new SynthPalette { Name = "Frost",    Hue = 0.52f, Sat = 0.95f, Val = 1.05f },
        new SynthPalette { Name = "Kirsch",   Hue = 0.93f, Sat = 0.75f, Val = 1.05f,
                           Metal = new Color(1.00f, 0.80f, 0.74f) },
        new SynthPalette { Name = "Smaragd",  Hue = 0.38f, Sat = 0.90f, Val = 0.95f,
                           Metal = new Color(1.00f, 0.84f, 0.46f) },
        new SynthPalette { Name = "Gold",     Hue = 0.12f, Sat = 0.90f, Val = 1.10f,
                           Metal = new Color(1.00f, 0.80f, 0.36f) },
        new SynthPalette { Name = "Void",     Hue = 0.80f, Sat = 0.65f, Val = 1.10f,
                           Metal = new Color(0.32f, 0.28f, 0.38f) },
    };

    /// <summary>
    /// Key is the instance id shifted left by 8 bits, ORed with the palette. For example, id 1000
    /// and palette 3 give 256003, so the palettes of one material never collide.
    /// </summary>
    private static readonly Dictionary<long, Material> materials = new Dictionary<long, Material>();
    /// <summary>
    /// Holds every copy Material has made, so a copy passed back in is returned as is and not
    /// tinted again.
    /// </summary>
    private static readonly HashSet<Material> tinted = new HashSet<Material>(); // never twice
    /// <summary>
    /// Instance ids of components already recoloured in place by Apply.
    /// </summary>
    private static readonly HashSet<int> done = new HashSet<int>();
    private static readonly Dictionary<long, Texture> ramps = new Dictionary<long, Texture>();

    // The palette for code that has no body at hand. Set by Use.
    public static int Current;
    /// <summary>
    /// The clamp keeps an out-of-range Current from throwing.
    /// </summary>
    public static SynthPalette Palette => Palettes[Mathf.Clamp(Current, 0, Palettes.Length - 1)];

    // The palette index a Synth body carries. Skin 5 is the unlockable Void Synth.
    public static int Of(CharacterBody body) =>
        body && Plugin.IsSynth(body) ? Mathf.Clamp((int)body.skinIndex, 0, Palettes.Length - 1) : 0;

    /// <summary>
    /// A null or non-Synth body leaves Current unchanged.
    /// </summary>
    public static void Use(CharacterBody body) { if (body && Plugin.IsSynth(body)) Current = Of(body); }

    private static bool Fresh(Object o)
    {
        // Past 50000 ids the whole set is emptied, and components seen before count as fresh
        // again.
        if (done.Count > 50000) done.Clear();
        return done.Add(o.GetInstanceID());
    }

    // Metallic parts by name: "SynthSilver*" or containing "Metal".
    public static bool IsMetal(Material m)
    {
        if (!m) return false;
        var n = m.name;
        // The prefix test is ordinal. Contains on a string is ordinal and case-sensitive too.
        return n.StartsWith("SynthSilver", System.StringComparison.Ordinal)
            || n.Contains("Metal");
    }

    public static Material Material(Material m, int palette)
    {
        // A null material, or palette 0 or below, is returned untouched.
        if (!m || palette <= 0) return m;
        if (tinted.Contains(m)) return m;                  // already one of ours: never again
        var key = ((long)m.GetInstanceID() << 8) | (uint)palette;
        // A cached copy that Unity has destroyed compares false, so it is rebuilt and the entry is
        // overwritten.
        if (materials.TryGetValue(key, out var copy) && copy) return copy;
        var p = Palettes[palette];
        // The copy gets the source's shader and property values, and the shared source material is
        // not edited.
        copy = new Material(m) { name = m.name + "_" + p.Name };
        var metal = IsMetal(m);
        foreach (var prop in new[] { "_Color", "_TintColor", "_EmColor", "_EmissionColor" })
        {
            if (!copy.HasProperty(prop)) continue;
            var c = copy.GetColor(prop);
            // Metal materials keep their hue and only take the palette's metal tint. All other
            // materials go through Map.
            copy.SetColor(prop, metal ? p.MapMetal(c) : p.Map(c));
        }
        if (copy.HasProperty("_RemapTex"))
        {
            var t = copy.GetTexture("_RemapTex");
            // The ramp is swapped for a baked copy only when one is set.
            if (t) copy.SetTexture("_RemapTex", Ramp(t, palette));
        }
        // Caching under the key and registering the copy in tinted are both needed: one gives
        // reuse, the other blocks re-tinting.
        materials[key] = copy;
        tinted.Add(copy);
        return copy;
    }

    // The shader's own colour ramp, baked per palette. Only 2D textures are remapped; the
    // rest are left alone.
    private static Texture Ramp(Texture t, int palette)
    {
        // Same key scheme as the material cache.
        var key = ((long)t.GetInstanceID() << 8) | (uint)palette;
        if (ramps.TryGetValue(key, out var baked) && baked) return baked;
        // A non-2D texture is cached as itself, so it is not checked again.
        if (!(t is Texture2D src)) { ramps[key] = t; return t; }
        try
        {
            // The texture is blitted into a temporary render texture and read back with
            // ReadPixels, so its pixels can be read even when the source is not CPU-readable.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(src, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            // The previous active render texture is restored before the temporary one is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = copy.GetPixels();
            var p = Palettes[palette];
            // Each ramp pixel goes through Map, so grey and white stretches of the ramp survive.
            for (var i = 0; i < px.Length; i++) px[i] = p.Map(px[i]);
            copy.SetPixels(px);
            copy.wrapMode = src.wrapMode;
            copy.Apply();
            copy.name = src.name + "_" + p.Name;
            baked = copy;
        }
        catch (System.Exception e) { Debug.LogWarning("[Synth] ramp tint: " + e.Message); baked = t; }
        ramps[key] = baked;
        return baked;
    }

    private static MinMaxGradient Map(MinMaxGradient g, SynthPalette p)
    {
        switch (g.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new MinMaxGradient(p.Map(g.color));
            case ParticleSystemGradientMode.TwoColors:
                return new MinMaxGradient(p.Map(g.colorMin), p.Map(g.colorMax));
            case ParticleSystemGradientMode.Gradient:
                return new MinMaxGradient(Map(g.gradient, p));
            case ParticleSystemGradientMode.TwoGradients:
                return new MinMaxGradient(Map(g.gradientMin, p), Map(g.gradientMax, p));
            // RandomColor and any other mode are returned unchanged.
            default:                      // random colour: left alone
                return g;
        }
    }

    // Only the colour keys move; positions and alpha are theirs.
    private static Gradient Map(Gradient g, SynthPalette p)
    {
        if (g == null) return null;
        var keys = g.colorKeys;
        for (var i = 0; i < keys.Length; i++) keys[i].color = p.Map(keys[i].color);
        // A new Gradient is built, with the original's mode and alpha keys, so the gradient object
        // passed in is not edited.
        var n = new Gradient { mode = g.mode };
        n.SetKeys(keys, g.alphaKeys);
        return n;
    }

    /// <summary>
    /// Uses the palette last set by Use.
    /// </summary>
    public static GameObject Apply(GameObject root) => Apply(root, Current);

    public static GameObject Apply(GameObject root, int palette)
    {
        if (!root || palette <= 0) return root;
        var p = Palettes[palette];

        // The true flag includes inactive children, so hidden parts are recoloured before they are
        // shown.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            var changed = false;
            for (var i = 0; i < mats.Length; i++)
            {
                var m = Material(mats[i], palette);
                if (m != mats[i]) { mats[i] = m; changed = true; }
            }
            // The material array is written back only when at least one slot actually changed.
            if (changed) r.sharedMaterials = mats;
            // Line and trail colours are edited on the component itself. Without Fresh a second
            // pass would compound: under Gold, Val 1.10 would become 1.21.
            if (r is LineRenderer line && Fresh(line))
            {
                line.startColor = p.Map(line.startColor);
                line.endColor = p.Map(line.endColor);
            }
            if (r is TrailRenderer tr && Fresh(tr)) tr.colorGradient = Map(tr.colorGradient, p);
        }

        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (!Fresh(ps)) continue;
            // Particle module structs write through to their system, so setting startColor here
            // changes the particle system.
            var main = ps.main;
            main.startColor = Map(main.startColor, p);
            var col = ps.colorOverLifetime;
            // Colour over lifetime is mapped only while that module is enabled.
            if (col.enabled) col.color = Map(col.color, p);
        }
        foreach (var l in root.GetComponentsInChildren<Light>(true))
            if (Fresh(l)) l.color = p.Map(l.color);
        return root;
    }

    public static Transform Apply(Transform t) { if (t) Apply(t.gameObject); return t; }
    /// <summary>
    /// The Transform and Component overloads recolour the owning GameObject with Current, and
    /// return their argument even when it is null.
    /// </summary>
    public static T Apply<T>(T c) where T : Component
    { if (c) Apply(c.gameObject); return c; }
}
