/*
 * Registers the achievement that rewards "Skills.Synth.Kreuzhieb" and tracks its progress on the
 * server through SynthKreuzServer.
 */
using HarmonyLib;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace SynthSurvivor;

[RegisterAchievement("EllaDorSynthKreuz", "Skills.Synth.Kreuzhieb", null, 0u,
    typeof(SynthKreuzServer))]
public sealed class SynthKreuzAchievement : SynthAchievement { }
