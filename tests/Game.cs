// Test helper: the stand-in game is process-wide, so the plug-in is loaded once through the host's
// path and every test runs on that one game, one at a time.
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "synth-tests-" + System.Environment.ProcessId);
    public static BaseUnityPlugin Boot() => SynthHost.Boot(ConfigFolder, false);

    /// <summary>A run through the host's path: a profile file holding the given unlockables, the skill tokens, and the dummies.</summary>
    public static readonly string ProfilePath = Path.Combine(Path.GetTempPath(), "synth-profile-" + System.Environment.ProcessId + ".txt");
    public static SynthRun Start(string[] unlocks, int enemies, bool hostile, params string[] tokens)
    {
        File.WriteAllLines(ProfilePath, unlocks);
        return Start(new RunSettings { ProfilePath = ProfilePath, Enemies = enemies, Hostile = hostile, Tokens = new System.Collections.Generic.List<string>(tokens) });
    }
    public static SynthRun Start(RunSettings settings)
    {
        Boot();
        var run = SynthRun.Start(settings);
        // Her 1 % crit chance is taken away so that every hit has its plain amount.
        run.Synth.baseCrit = 0; run.Synth.RecalculateStats();
        run.Log.Clear();
        return run;
    }
    public static SynthRun Start(params string[] tokens) => Start(new string[0], 1, false, tokens);

    /// <summary>The goals the plug-in raises while the action runs.</summary>
    public static System.Collections.Generic.List<string> Goals(Action action)
    {
        var goals = new System.Collections.Generic.List<string>();
        Action<RoR2.CharacterBody, string> seen = (body, id) => goals.Add(id);
        SynthSurvivor.SynthGoals.Reached += seen;
        try { action(); } finally { SynthSurvivor.SynthGoals.Reached -= seen; }
        return goals;
    }

    /// <summary>Starts the host as its own process in the given folder and returns its exit code and output lines.</summary>
    public static (int exit, string[] lines) Host(string folder, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SynthHost.dll"));
        foreach (string a in args) start.ArgumentList.Add(a);
        using Process host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.StandardError.ReadToEnd();
        host.WaitForExit();
        return (host.ExitCode, output.Split('\n'));
    }

    public static string Folder() { string f = Path.Combine(Path.GetTempPath(), "synth-host-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(f, "config")); return f; }
}
