/*
 * Keeps Synth's overlay list in step with its skin. SynthSkinWatcher, put on the model, marks
 * CharacterModel's materials dirty and re-runs its private UpdateOverlays whenever the skin index
 * changes. The Harmony postfix on UpdateOverlays then appends the void elite overlay to mdlSynth
 * models wearing skin 5, at most once. Private members are reached by reflection, and exceptions
 * are logged and swallowed.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace SynthSurvivor;

public sealed class SynthSkinWatcher : MonoBehaviour
{
    /// <summary>
    /// Each reflected member is null if it cannot be found, and the code checks for that before
    /// use.
    /// </summary>
    private static readonly System.Reflection.MethodInfo update = AccessTools.Method(typeof(CharacterModel), "UpdateOverlays");
    private static readonly System.Reflection.FieldInfo dirty = AccessTools.Field(typeof(CharacterModel), "materialsDirty");
    private CharacterModel model;
    private ModelSkinController skins;
    /// <summary>
    /// Starting at -1 makes the first LateUpdate always refresh.
    /// </summary>
    private int last = -1;

    private void Awake()
    {
        model = GetComponent<CharacterModel>();
        skins = GetComponent<ModelSkinController>();
    }

    private void LateUpdate()
    {
        if (!model || !skins) return;
        var idx = skins.currentSkinIndex;
        if (idx == last) return;
        last = idx;
        try
        {
            // Dirty is set before the call so the model re-applies its materials with the new
            // overlay list.
            if (dirty != null) dirty.SetValue(model, true);
            update?.Invoke(model, null);
        }
        catch (System.Exception e) { Debug.LogWarning("[Synth] overlay refresh: " + e.Message); }
    }
}

[HarmonyPatch(typeof(CharacterModel), "UpdateOverlays")]
public static class SynthVoidOverlay
{
    private static readonly System.Reflection.FieldInfo cur = AccessTools.Field(typeof(CharacterModel), "currentOverlays");
    private static readonly System.Reflection.FieldInfo count = AccessTools.Field(typeof(CharacterModel), "activeOverlayCount");
    private static readonly System.Reflection.FieldInfo dirty = AccessTools.Field(typeof(CharacterModel), "materialsDirty");
    private static Material mat;
    private static bool tried;

    private static Material Mat
    {
        get
        {
            // tried allows one load attempt. After a failure mat stays null and the overlay is
            // skipped from then on.
            if (!mat && !tried)
            {
                tried = true;
                // WaitForCompletion makes the Addressables load synchronous.
                try { mat = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>("RoR2/DLC1/EliteVoid/matEliteVoidOverlay.mat").WaitForCompletion(); }
                catch (System.Exception e) { Debug.LogWarning("[Synth] void overlay: " + e.Message); }
            }
            return mat;
        }
    }

    static void Postfix(CharacterModel __instance)
    {
        try
        {
            if (!__instance || !__instance.name.StartsWith("mdlSynth", System.StringComparison.Ordinal)) return;
            var skins = __instance.GetComponent<ModelSkinController>();
            // Skin index 5 is the Void skin, in the order SynthSkins.Build sets.
            if (!skins || skins.currentSkinIndex != 5 || cur == null || count == null || !Mat) return;
            var arr = cur.GetValue(__instance) as Material[];
            // Convert reads the count whatever integer type the field has, and ChangeType below
            // converts it back.
            var n = System.Convert.ToInt32(count.GetValue(__instance));
            // With no free slot left in the array the overlay is not added.
            if (arr == null || n >= arr.Length) return;
            // Skips the append if the overlay is already in the active part of the array.
            for (int i = 0; i < n; i++) if (arr[i] == mat) return;
            arr[n] = mat;
            count.SetValue(__instance, System.Convert.ChangeType(n + 1, count.FieldType));
            dirty?.SetValue(__instance, true);
        }
        catch (System.Exception e) { Debug.LogWarning("[Synth] void overlay: " + e.Message); }
    }
}
