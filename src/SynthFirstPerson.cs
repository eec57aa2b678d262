/*
 * Holds optional hooks that other code assigns to supply a first-person aim ray, a per-hand
 * emission point and direction, and a hook origin. Each Try method fills a default out value and
 * returns false when its hook is unset, otherwise the hook's own result.
 */
using RoR2;
using UnityEngine;
namespace SynthSurvivor
{
 public static class SynthFirstPerson
 {
  public delegate bool AimFn(CharacterBody owner,out Ray ray);
  public delegate bool EmissionFn(CharacterBody owner,int hand,out Vector3 position,out Vector3 direction);
  public delegate bool PointFn(CharacterBody owner,out Vector3 position);
  public static AimFn AimHook;public static EmissionFn EmissionHook;public static PointFn HookOriginHook;
  public static bool TryAim(CharacterBody owner,out Ray ray){ray=default(Ray);return AimHook!=null&&AimHook(owner,out ray);}
  /// <summary>
  /// Without a hook the caller gets the origin and world forward.
  /// </summary>
  public static bool TryEmission(CharacterBody owner,int hand,out Vector3 position,out Vector3 direction){position=Vector3.zero;direction=Vector3.forward;return EmissionHook!=null&&EmissionHook(owner,hand,out position,out direction);}
  public static bool TryHookOrigin(CharacterBody owner,out Vector3 position){position=Vector3.zero;return HookOriginHook!=null&&HookOriginHook(owner,out position);}
 }
}
