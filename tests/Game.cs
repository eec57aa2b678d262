// Test helper: the stand-in game is process-wide, so the plug-in is loaded once through the host's
// path and every test runs on that one game, one at a time.
using System.IO;
using BepInEx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "synth-tests-" + System.Environment.ProcessId);
    public static BaseUnityPlugin Boot() => SynthHost.Boot(ConfigFolder, false);
}
