using HarmonyLib;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace SynthSurvivor;

// Feral Run: travel 5000 m as Synth within one run. Server-side distance tracker driven from the
// fixed update loop and reset when a run starts.
public sealed class SynthFeralServer : BaseServerAchievement
{
    /// <summary>
    /// Metres counted in this run; cleared when a run starts, while granted stays set for the life
    /// of the install.
    /// </summary>
    private float distance;
    private Vector3 last;
    private bool hasLast;
    private bool granted;

    public override void OnInstall()
    {
        base.OnInstall();
        RoR2Application.onFixedUpdate += Tick;
        Run.onRunStartGlobal += Reset;
    }

    public override void OnUninstall()
    {
        RoR2Application.onFixedUpdate -= Tick;
        Run.onRunStartGlobal -= Reset;
        base.OnUninstall();
    }

    private void Reset(Run run)
    {
        distance = 0f;
        hasLast = false;
    }

    private void Tick()
    {
        // After a grant nothing is tracked again until the achievement is reinstalled.
        if (granted || !Run.instance) return;
        var body = GetCurrentBody();
        // Clearing hasLast means the first position after a respawn or body swap only seeds last and
        // adds no distance.
        if (!body || !Plugin.IsSynth(body)) { hasLast = false; return; }
        var p = body.footPosition;
        // Steps of 5 m or more in one tick are teleports and do not count.
        if (hasLast)
        {
            var d = Vector3.Distance(p, last);
            // A 4 m step adds 4 m, but a 6 m step adds nothing; last still moves, so the jump is
            // never counted later.
            if (d < 5f) distance += d;
        }
        last = p;
        hasLast = true;
        if (distance >= 5000f) { granted = true; Grant(); }
    }
}

[RegisterAchievement("EllaDorSynthFeral", "Skills.Synth.Raubtierlauf", null, 0u,
    typeof(SynthFeralServer))]
public sealed class SynthFeralAchievement : SynthAchievement { }
