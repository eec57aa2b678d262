/*
 * Rewrites the parented item display positions on one character model, shifting each rule by an
 * offset the caller computes. The model's ruleset and its rule arrays are copied, edited and
 * assigned back to this CharacterModel. Each rule's position is turned into model space, passed
 * with its child's origin to the delegate, then converted back into the child's local space.
 * Failures are logged as warnings.
 */
using System;
using RoR2;
using UnityEngine;

namespace SynthSurvivor
{
    // Shifts the parented item display rules of a model by a caller-given delta per rule.
    // The ruleset is cloned per model, so the shared original stays untouched.
    public static class ItemDisplayFix
    {
        // delta(childName, localPos-in-model-space, the-child's-position-in-model-space) ->
        // additional offset in model space; it is folded back into the child's local space.
        public static void Apply(Transform model, Func<string, Vector3, Vector3, Vector3> delta)
        {
            try
            {
                CharacterModel cm = model.GetComponent<CharacterModel>();
                ChildLocator cl = model.GetComponent<ChildLocator>();
                if (!cm || !cm.itemDisplayRuleSet || !cl)
                {
                    return;
                }
                // Instantiate copies the ruleset asset, so edits do not touch the one other models
                // share.
                ItemDisplayRuleSet rs = UnityEngine.Object.Instantiate(cm.itemDisplayRuleSet);
                rs.name = model.name + "ItemDisplays";
                ItemDisplayRuleSet.KeyAssetRuleGroup[] kr = (ItemDisplayRuleSet.KeyAssetRuleGroup[])rs.keyAssetRuleGroups.Clone();
                int shifted = 0;
                for (int i = 0; i < kr.Length; i++)
                {
                    ItemDisplayRuleSet.KeyAssetRuleGroup kg = kr[i];
                    ItemDisplayRule[] rules = kg.displayRuleGroup.rules;
                    if (rules == null)
                    {
                        continue;
                    }
                    // Edited entries go into a fresh array and are stored back through the kg and
                    // kr copies below.
                    rules = (ItemDisplayRule[])rules.Clone();
                    for (int j = 0; j < rules.Length; j++)
                    {
                        ItemDisplayRule r = rules[j];
                        // Only parented-prefab rules with a child name can be placed relative to a
                        // bone.
                        if (r.ruleType != ItemDisplayRuleType.ParentedPrefab || string.IsNullOrEmpty(r.childName))
                        {
                            continue;
                        }
                        Transform child = cl.FindChild(r.childName);
                        if (!child)
                        {
                            continue;
                        }
                        // Where the game renders it on our model, expressed in model space.
                        Vector3 p = model.InverseTransformPoint(child.TransformPoint(r.localPos));
                        // The child's origin in model space, passed as the delegate's third
                        // argument.
                        Vector3 pivotGuess = model.InverseTransformPoint(child.position);
                        Vector3 d = delta(r.childName, p, pivotGuess);
                        // A zero offset leaves the rule unchanged and uncounted.
                        if (d == Vector3.zero)
                        {
                            continue;
                        }
                        // Converts the shifted model-space point back into child-local space. An
                        // offset of (0, 0.1, 0) moves the display 0.1 along the model's up axis,
                        // whatever the bone's rotation.
                        r.localPos = child.InverseTransformPoint(model.TransformPoint(p + d));
                        rules[j] = r;
                        shifted++;
                    }
                    kg.displayRuleGroup.rules = rules;
                    kr[i] = kg;
                }
                rs.keyAssetRuleGroups = kr;
                cm.itemDisplayRuleSet = rs;
                Debug.Log("[ItemDisplayFix] " + model.name + ": " + shifted + " Item-Positionen angepasst.");
            }
            catch (Exception e)
            {
                // If this happens before the assignment above, the model keeps its original
                // ruleset.
                Debug.LogWarning("[ItemDisplayFix] " + e);
            }
        }
    }
}
