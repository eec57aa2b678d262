/*
 * Starts the host as a separate process in a fresh folder and checks its output lines. The config
 * test seeds the cfg file, then reads back the clamped values that the plug-in both logs and
 * writes back. The options test compares host runs with and without the options flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>Config and options are read when the plug-in starts, so each test starts the host afresh in its own folder.</summary>
public class ConfigTests
{
    [Fact]
    public void A_value_in_the_config_file_reaches_the_pose_clamped_to_its_range_and_the_file_lists_all_twelve()
    {
        string folder = Game.Folder(), file = Path.Combine(folder, "config", "com.ellador.synth.cfg");
        // 5 lies above the hip slider's range of 0 to 0.9, while 70 lies inside the knee range of
        // 0 to 120.
        File.WriteAllLines(file, new[] { "[Raubtierlauf Pose]", "Hüfte absenken = 5", "Knie beugen = 70" });
        var (exit, lines) = Game.Host(folder);
        Assert.Equal(0, exit);
        string config = lines.Single(l => l.StartsWith("Config "));
        Assert.Contains("[Raubtierlauf Pose] Hüfte absenken = 0.9,", config);
        Assert.Contains("[Raubtierlauf Pose] Knie beugen = 70,", config);
        // Key lines are those that are not blank, are not comments starting with #, are not
        // section headers and hold " = ". The rewritten file must list all twelve, with the
        // clamped value.
        string[] keys = File.ReadAllLines(file).Where(l => l.Length > 0 && l[0] != '#' && l[0] != '[' && l.Contains(" = ")).ToArray();
        Assert.Equal(12, keys.Length);
        Assert.Contains("Hüfte absenken = 0.9", keys);
    }

    [Fact]
    public void The_options_menu_gets_twelve_sliders_only_when_its_plugin_is_loaded()
    {
        var (exit, lines) = Game.Host(Game.Folder(), "--options");
        Assert.Equal(0, exit);
        string[] sliders = lines.Where(l => l.StartsWith("Options slider Synth: ")).ToArray();
        Assert.Equal(12, sliders.Length);
        Assert.Contains("Options slider Synth: Hüfte absenken from 0 to 0.9 step 0.01, value 0.3", sliders);
        Assert.Contains("Options slider Synth: Knie beugen from 0 to 120 step 1, value 62", sliders);
        // A second host run without the flag must show no sliders at all.
        var (plainExit, plain) = Game.Host(Game.Folder());
        Assert.Equal(0, plainExit);
        Assert.DoesNotContain(plain, l => l.StartsWith("Options slider"));
    }
}
