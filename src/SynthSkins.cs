/*
 * Builds Synth's six skins and the two unlocks that gate skins 4 and 5. RegisterUnlocks must run
 * before Build, because Variant reads GoldUnlock and VoidUnlock. Build adds the default skin plus
 * one Variant for each index 1 to 5. The body and tail renderers get a per-skin texture, and all
 * other renderers go through SynthTint. Tokens, Titles, Textures, Colors and SynthTint.Palettes
 * are parallel arrays indexed by skin.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace SynthSurvivor;

public static class SynthSkins
{
    // -- unlocks -------------------------------------------------------------

    // Skins 4 and 5 are unlocked by beating Mithrix on Albtraum.
    public const string GoldAchievement = "EllaDorSynthGoldklinge";
    public const string GoldReward      = "Skins.Synth.Goldklinge";
    public const string VoidAchievement = "EllaDorSynthLeere";
    public const string VoidReward      = "Skins.Synth.Leerenwandlerin";

    /// <summary>
    /// These stay null until RegisterUnlocks has run, and a Variant built before then leaves its
    /// skin without an unlockable.
    /// </summary>
    public static UnlockableDef GoldUnlock, VoidUnlock;

    public static void RegisterUnlocks()
    {
        for (var i = 0; i < Tokens.Length; i++)
            SynthLocale.Add(Tokens[i], Titles[i]);
        // The unlock uses the skin's own name token, so it shows the skin title.
        GoldUnlock = Unlock(GoldReward, Tokens[4], Swatch(4));
        VoidUnlock = Unlock(VoidReward, Tokens[5], Swatch(5));

        Text(GoldAchievement, "Synth: Meisterschaft",
             "Töte als Synth Mithrix auf Albtraum.");
        Text(VoidAchievement, "Synth: Aus der Leere",
             "Töte als Synth Mithrix auf Albtraum mit 16 simulierten Spielern, maximalem Karma und ohne Artefakte.");
    }

    static void Text(string id, string name, string desc)
    {
        // Example: "EllaDorSynthLeere" gives the token ACHIEVEMENT_ELLADORSYNTHLEERE_NAME and a
        // matching _DESCRIPTION token.
        var t = "ACHIEVEMENT_" + id.ToUpperInvariant();
        // Both achievement tokens are built from the id, so they must match the ids in
        // RegisterAchievement.
        SynthLocale.Add(t + "_NAME", name);
        SynthLocale.Add(t + "_DESCRIPTION", desc);
    }

    static UnlockableDef Unlock(string id, string name, Sprite icon)
    {
        var def = ScriptableObject.CreateInstance<UnlockableDef>();
        // cachedName is the reward name that RegisterAchievement refers to.
        def.cachedName = id;
        def.nameToken = name;
        def.achievementIcon = icon;
        ContentAddition.AddUnlockableDef(def);
        return def;
    }

    // -- skin tokens ---------------------------------------------------------

    static readonly string[] Tokens =
    {
        "SYNTH_SKIN_DEFAULT_NAME", "SYNTH_SKIN_FROST_NAME",  "SYNTH_SKIN_KIRSCH_NAME",
        "SYNTH_SKIN_SMARAGD_NAME", "SYNTH_SKIN_GOLD_NAME",   "SYNTH_SKIN_VOID_NAME"
    };
    static readonly string[] Titles =
    {
        "Klingensängerin", "Frostklinge", "Kirschblüte", "Smaragd", "Goldklinge", "Leerenwandlerin"
    };
    // Body texture per skin; the default skin keeps the model's own.
    static readonly string[] Textures =
    {
        null, "Frost", "Kirsch", "Smaragd", "Gold", "Void"
    };

    // -- icons ---------------------------------------------------------------

    // [top, right, bottom, left]
    static readonly Color[][] Colors =
    {
        new[] { C(150, 110, 210), C(205, 205, 215), C(55, 30, 90),  C(230, 215, 250) },
        new[] { C(60, 200, 215),  C(205, 215, 220), C(20, 70, 85),  C(220, 245, 250) },
        new[] { C(235, 120, 170), C(235, 200, 190), C(95, 30, 60),  C(250, 225, 235) },
        new[] { C(55, 175, 95),   C(225, 195, 120), C(20, 70, 40),  C(220, 240, 225) },
        new[] { C(235, 180, 50),  C(255, 225, 130), C(140, 95, 20), C(255, 240, 190) },
        new[] { C(160, 90, 230),  C(70, 65, 80),    C(15, 12, 20),  C(245, 245, 250) }
    };

    /// <summary>
    /// Takes 0–255 channel values, and alpha is 1.
    /// </summary>
    static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);

    // 128 px, sharp diagonals with a hairline so the split survives downscaling to card size.
    public static Sprite Swatch(int i)
    {
        // Only indices 0 to 5 exist.
        var col = Colors[i];
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        for (var y = 0; y < 128; y++)
        {
            for (var x = 0; x < 128; x++)
            {
                // Dividing by 127 maps the first and last pixels to exactly 0 and 1.
                var u = x / 127f;
                var v = y / 127f;
                var a = v > u;          // above the TL-BR diagonal
                var b = v > 1 - u;      // above the TR-BL diagonal
                // Texture y grows upward. For example, pixel (64, 120) gives u 0.504 and v 0.945,
                // which is above both diagonals, so it takes col[0], the top colour.
                var quad = a && b ? col[0] : !a && b ? col[1] : !a && !b ? col[2] : col[3];
                var seam = Mathf.Min(Mathf.Abs(v - u), Mathf.Abs(v - (1 - u)));
                // 0.012 of the width is about 1.5 pixels at 128, and seam pixels are lightened 35
                // % toward white.
                if (seam < 0.012f) quad = Color.Lerp(quad, Color.white, 0.35f);
                quad.a = 1f;
                t.SetPixel(x, y, quad);
            }
        }
        t.Apply();
        t.wrapMode = TextureWrapMode.Clamp;
        return Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
    }

    // -- build ---------------------------------------------------------------

    public static void Build(Transform model, ModelSkinController skins, CharacterModel cm,
                             SkinDef baseDef, Action<object> init)
    {
        var extras = new List<GameObject>();

        // Renderers from the extra objects are appended to the model's renderer list with shadows
        // on, except particle renderers.
        var list = new List<CharacterModel.RendererInfo>(cm.baseRendererInfos);
        foreach (var go in extras)
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                list.Add(new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On
                });
            }
        cm.baseRendererInfos = list.ToArray();

        // The default skin uses the model's renderer infos and materials as they are.
        baseDef.skinDefParams.rendererInfos = cm.baseRendererInfos;
        baseDef.nameToken = Tokens[0];
        baseDef.icon = Swatch(0);
        // The default skin deactivates every extra object.
        Activations(baseDef.skinDefParams, extras, false);

        var result = new List<SkinDef> { baseDef };
        // The loop index is the skin index. It matches the palette index and the skinIndex that
        // SynthTint.Of reads.
        for (var i = 1; i < Tokens.Length; i++) result.Add(Variant(i, model, cm, baseDef, extras, init));
        // Array order is the skin index, so Gold is 4 and Void is 5, as the unlocks and the
        // overlay patch expect.
        skins.skins = result.ToArray();

        // Refreshes the model's overlays whenever the skin changes.
        model.gameObject.AddComponent<SynthSkinWatcher>();
    }

    static void Activations(SkinDefParams p, List<GameObject> extras, bool on)
    {
        var gameObjectActivations = new List<SkinDefParams.GameObjectActivation>();
        foreach (var go in extras) gameObjectActivations.Add(new SkinDefParams.GameObjectActivation { gameObject = go, shouldActivate = on });
        p.gameObjectActivations = gameObjectActivations.ToArray();
    }

    static SkinDef Variant(int i, Transform model, CharacterModel cm,
                           SkinDef baseDef, List<GameObject> extras, Action<object> init)
    {
        var def = ScriptableObject.CreateInstance<SkinDef>();
        def.name = "Synth" + SynthTint.Palettes[i].Name;
        def.nameToken = Tokens[i];
        def.icon = Swatch(i);
        def.rootObject = model.gameObject;
        // No base skins, so these params are the whole skin.
        def.baseSkins = new SkinDef[0];
        def.unlockableDef = i == 4 ? GoldUnlock : i == 5 ? VoidUnlock : null;

        var p = ScriptableObject.CreateInstance<SkinDefParams>();
        // The caller's init hook runs on the params here and on the SkinDef once it is complete.
        init(p);

        // RendererInfo is a struct, so editing the cloned array leaves cm.baseRendererInfos and
        // the default skin untouched.
        var infos = (CharacterModel.RendererInfo[])cm.baseRendererInfos.Clone();
        // For example, skin 1 loads "Synth.Skin.Frost.png".
        var skin = SynthBodyAsset.LoadTexture("Synth.Skin." + Textures[i] + ".png");
        for (var j = 0; j < infos.Length; j++)
        {
            var r = infos[j].renderer;
            if (!r || !infos[j].defaultMaterial) continue;
            // The body mesh and the nine-tail renderers get a texture swap, not a hue remap.
            if (r.name == "SynthBodyMesh" || r.name.StartsWith("SynthNineTail", StringComparison.Ordinal))
            {
                // The body gets this skin's own texture on a copy of its material.
                var m = new Material(infos[j].defaultMaterial) { name = "SynthBody_" + SynthTint.Palettes[i].Name };
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", skin);
                if (i == 4)
                {
                    // Gold: a stronger, tighter highlight.
                    foreach (var prop in new[] { "_Smoothness", "_SpecularStrength" })
                        if (m.HasProperty(prop)) m.SetFloat(prop, prop == "_Smoothness" ? 0.75f : 1.4f);
                    if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", 14f);
                }
                infos[j].defaultMaterial = m;
            }
            else infos[j].defaultMaterial = SynthTint.Material(infos[j].defaultMaterial, i);
        }
        p.rendererInfos = infos;
        // Mesh replacements are the default skin's own array, shared and not copied.
        p.meshReplacements = baseDef.skinDefParams.meshReplacements;
        Activations(p, extras, false);

        def.skinDefParams = p;
        // The same params object serves as both the plain and the optimized params.
        def.optimizedSkinDefParams = p;
        init(def);
        return def;
    }
}
