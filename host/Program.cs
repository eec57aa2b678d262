// The start: does the host's part of the game for Synth.dll and prints what happened.
using System;
using System.IO;

string config = Path.Combine(Directory.GetCurrentDirectory(), "config");
bool options = Array.IndexOf(args, "--options") >= 0;
try
{
    SynthHost.Boot(config, options);
    foreach (string line in SynthHost.Registered()) Console.WriteLine(line);
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine("Load failed: " + e);
    return 1;
}
