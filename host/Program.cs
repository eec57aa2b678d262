// The start: does the host's part of the game for Synth.dll and prints what happened.
// dotnet run --project host -- [--options] [--profile FILE] [--enemies N] [--health H] [--hostile] [--skin N] [SKILL_TOKEN ...] [--do "SCRIPT"]
using System;
using System.IO;

string config = Path.Combine(Directory.GetCurrentDirectory(), "config");
var settings = new RunSettings();
bool options = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--options": options = true; break;
        case "--profile": settings.ProfilePath = args[++i]; break;
        case "--enemies": settings.Enemies = int.Parse(args[++i]); break;
        case "--hostile": settings.Hostile = true; break;
        case "--health": settings.EnemyHealth = float.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--do": settings.Script = args[++i]; break;
        case "--skin": settings.Skin = int.Parse(args[++i]); break;
        default: settings.Tokens.Add(args[i]); break;
    }
}
try
{
    SynthHost.Boot(config, options);
    foreach (string line in SynthHost.Registered()) Console.WriteLine(line);
    Console.WriteLine(SynthHost.CharacterSelect());
}
catch (Exception e)
{
    Console.Error.WriteLine("Load failed: " + e);
    return 1;
}
int exit = 0;
if (settings.Tokens.Count > 0 || settings.Script != null)
{
    try
    {
        SynthRun run = SynthRun.Start(settings);
        run.Do(run.DefaultScript());
        run.Summary();
        run.End();
        if (UnityEngine.Engine.Errors.Count > 0) exit = 3;
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e is InvalidOperationException || e is ArgumentException ? e.Message : "Run failed: " + e);
        exit = 2;
    }
}
// The game quits: the plug-in's object is destroyed, and OnDestroy takes its patches off.
int Patched() => System.Linq.Enumerable.Count(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("com.ellador.synth"));
int before = Patched();
UnityEngine.Object.DestroyImmediate(SynthHost.Plugin.gameObject);
Console.WriteLine($"Quit: methods patched by Synth before {before}, after {Patched()}");
return exit;
