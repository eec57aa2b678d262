/*
 * Starts runs and inspects Synth's model: the floating sword fan, skin materials and overlays, and
 * the winding of the blade mesh. It also checks that a locked skin is refused. Swords and Shown
 * find the fan and count the visible swords, and File writes the shared profile before a run reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

public class ModelAndSkinTests
{
    /// <summary>
    /// Passing true includes inactive children in the search.
    /// </summary>
    static Transform Swords(SynthRun run) => run.Synth.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).First(t => t.name == "SynthFloatingSwords");
    /// <summary>
    /// A sword counts as shown unless its scale is zero, which is how a launched sword is hidden.
    /// </summary>
    static int Shown(Transform swords) => Enumerable.Range(0, swords.childCount).Count(i => swords.GetChild(i).localScale != Vector3.zero);

    [Fact]
    public void Synth_wears_mdlSynth_with_five_floating_swords_and_a_launched_sword_leaves_the_fan_until_it_returns()
    {
        var errors = new List<string>();
        // Wraps the debug sink to collect errors while still forwarding every message. The finally
        // block restores the original sink before the errors are asserted, so a failing check
        // cannot leave the wrapper installed.
        Action<string, string> sink = Debug.Sink;
        Debug.Sink = (level, text) => { if (level == "Error") errors.Add(text); sink(level, text); };
        try
        {
            SynthRun run = Game.Start(new[] { "Skills.Synth.Klingenmeute" }, 1, false, "SYNTH_HUNTERS");
            Transform model = run.Synth.modelLocator.modelTransform;
            Assert.Equal("mdlSynth", model.name);
            Assert.NotEmpty(model.GetComponent<CharacterModel>().baseRendererInfos);
            Assert.Contains(model.GetComponent<CharacterModel>().baseRendererInfos, i => i.renderer.name == "SynthBodyMesh");
            Transform swords = Swords(run);
            Assert.Equal(5, swords.childCount);
            Assert.Equal(5, Shown(swords));
            run.Do("tap skill1; wait 1");
            // One launched sword leaves the fan, and by 7.5 s after launch it is back.
            Assert.Equal(4, Shown(swords));
            run.Do("wait 6.5");
            Assert.Equal(5, Shown(swords));
        }
        finally { Debug.Sink = sink; }
        Assert.Empty(errors);
    }

    [Fact]
    public void A_palette_skin_recolours_her_materials_and_her_bolts_and_Leere_adds_the_Void_overlay()
    {
        SynthRun plain = Game.Start("SYNTH_PRIMARY");
        // Picks the first default material named SynthMagic, whose name and colour change with the
        // palette.
        Material Glow(SynthRun r) => r.Synth.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos.Select(i => i.defaultMaterial).First(m => m.name.StartsWith("SynthMagic"));
        Color violet = Glow(plain).GetColor("_Color");
        File("Skins.Synth.Leerenwandlerin");
        SynthRun frost = Game.Start(new RunSettings { ProfilePath = Game.ProfilePath, Skin = 1, Tokens = { "SYNTH_PRIMARY" } });
        Assert.Equal("SynthMagic_Frost", Glow(frost).name);
        Assert.NotEqual(violet, Glow(frost).GetColor("_Color"));
        frost.Do("down skill1");
        ProjectileGhostController ghost = null;
        // The ghost may take some frames to appear, so the loop stops at the first one found or
        // after 50 frames.
        for (int i = 0; i < 50 && !ghost; i++) { frost.Frame(); ghost = Engine.Live<ProjectileGhostController>().FirstOrDefault(); }
        Assert.Contains(ghost.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => m.name.EndsWith("_Frost"));
        // A palette skin changes materials only and adds no overlay.
        Assert.Empty(frost.Synth.modelLocator.modelTransform.GetComponent<CharacterModel>().Overlays);
        SynthRun leere = Game.Start(new RunSettings { ProfilePath = Game.ProfilePath, Skin = 5, Tokens = { "SYNTH_PRIMARY" } });
        // Skin 5 is Leere, which adds the Void elite overlay.
        Assert.Contains(leere.Synth.modelLocator.modelTransform.GetComponent<CharacterModel>().Overlays, m => m.name == "matEliteVoidOverlay");
    }

    [Fact]
    public void Every_face_of_a_floating_sword_blade_points_outward_its_end_caps_too()
    {
        SynthRun run = Game.Start("SYNTH_PRIMARY");
        Mesh blade = run.Synth.modelLocator.modelTransform.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "SilverBlade").sharedMesh;
        Vector3[] v = blade.vertices; int[] t = blade.triangles;
        // The average of the vertices serves as the blade's centre.
        Vector3 middle = v.Aggregate(Vector3.zero, (sum, p) => sum + p) / v.Length;
        for (int i = 0; i < t.Length; i += 3)
        {
            Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
            // The cross product of the edges follows the triangle's winding. A positive dot with
            // the vector from the centre to the triangle's centroid therefore means the face
            // points outward, which holds for a convex blade.
            Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - middle) > 0f, $"triangle {i / 3} faces inward");
        }
    }

    /// <summary>
    /// The helper is named File, so its body needs the full System.IO name; called with no
    /// arguments, it writes an empty profile with nothing unlocked.
    /// </summary>
    static void File(params string[] unlocks) => System.IO.File.WriteAllLines(Game.ProfilePath, unlocks);

    [Fact]
    public void A_locked_skin_is_refused()
    {
        File();
        var error = Assert.Throws<InvalidOperationException>(() => Game.Start(new RunSettings { ProfilePath = Game.ProfilePath, Skin = 4, Tokens = { "SYNTH_PRIMARY" } }));
        // The refusal names the unlockable that the skin needs.
        Assert.Contains("Skins.Synth.Goldklinge", error.Message);
    }
}
