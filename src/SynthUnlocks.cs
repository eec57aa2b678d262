/*
 * Registers four unlockable defs with icons and adds localized achievement names and descriptions.
 * Four SynthAchievement subclasses turn server tracking on while the local player uses SynthBody.
 * Four BaseServerAchievement classes count events on the server, clear their counts at each run
 * start, and grant once: on 20 distinct ambush cloak phases, 10 elite kills, 15 kills within 3
 * seconds of a Disengage hit, or 3 teleporters charged while the Synth is alive. Each server check
 * requires a running, enabled Run and the current body to be a Synth.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Achievements;
using UnityEngine;
namespace SynthSurvivor
{
 public static class SynthUnlocks
 {
  public const string BoltAchievement="EllaDorSynthAusDemSchatten";
  public const string PinAchievement="EllaDorSynthElitenjaeger";
  public const string BoltReward="Skills.Synth.Nachtbolzen";
  public const string PinReward="Skills.Synth.Pfaehlen";
  public const string CloakAchievement="EllaDorSynthTaktischerRueckzug";
  public const string HookAchievement="EllaDorSynthWegbereiter";
  public const string CloakReward="Skills.Synth.Abtauchen";
  public const string HookReward="Skills.Synth.Jaegerhaken";
  public static UnlockableDef BoltUnlock,PinUnlock,CloakUnlock,HookUnlock;
  public static bool MissionActive=>Run.instance&&Run.instance.enabled;
  public static void Register()
  {
   BoltUnlock=Create(BoltReward,"SYNTH_BOLT_NAME",SynthIcons.Make(8));
   PinUnlock=Create(PinReward,"SYNTH_HUNT_NAME",SynthIcons.Make(10));
   // This unlock uses Plugin.UtilityIcon rather than an embedded icon.
   CloakUnlock=Create(CloakReward,"SYNTH_UTILITY_NAME",Plugin.UtilityIcon);
   HookUnlock=Create(HookReward,"SYNTH_HOOK_NAME",SynthIcons.Make(11));
   Text(BoltAchievement,"Synth: Aus dem Schatten","Triff als Synth in einem Run 20-mal mit einem direkten Angriff aus Unsichtbarkeit. Pro Tarnphase zählt höchstens ein erfolgreicher Angriff; Item-Procs zählen nicht.");
   Text(PinAchievement,"Synth: Elitenjäger","Töte als Synth in einem Run 10 Elitegegner.");
   Text(CloakAchievement,"Synth: Taktischer Rückzug","Besiege als Synth in einem Run 15 Gegner innerhalb von 3 Sekunden, nachdem du sie mit Disengage getroffen hast.");
   Text(HookAchievement,"Synth: Wegbereiter","Schließe als Synth in einem Run 3 Teleporter-Events ab. Sei beim vollständigen Aufladen jeweils als Synth am Leben.");
  }
  static UnlockableDef Create(string id,string name,Sprite icon)
  {
   UnlockableDef def=ScriptableObject.CreateInstance<UnlockableDef>();
   def.cachedName=id;def.nameToken=name;def.achievementIcon=icon;
   ContentAddition.AddUnlockableDef(def);return def;
  }
  static void Text(string id,string name,string description)
  {
   // The id "EllaDorSynthWegbereiter" yields ACHIEVEMENT_ELLADORSYNTHWEGBEREITER_NAME and
   // _DESCRIPTION.
   string key="ACHIEVEMENT_"+id.ToUpperInvariant();SynthLocale.Add(key+"_NAME",name);SynthLocale.Add(key+"_DESCRIPTION",description);
  }
 }
 public abstract class SynthAchievement : BaseAchievement
 {
  protected override BodyIndex LookUpRequiredBodyIndex()=>BodyCatalog.FindBodyIndex("SynthBody");
  protected override void OnBodyRequirementMet(){base.OnBodyRequirementMet();SetServerTracked(true);}
  /// <summary>
  /// Tracking is switched off before the base handler runs, the reverse of the order used when the
  /// requirement is met.
  /// </summary>
  protected override void OnBodyRequirementBroken(){SetServerTracked(false);base.OnBodyRequirementBroken();}
 }
 public sealed class SynthBoltAchievement:SynthAchievement{}
 public sealed class SynthPinAchievement:SynthAchievement{}
 public sealed class SynthCloakAchievement:SynthAchievement{}
 public sealed class SynthHookAchievement:SynthAchievement{}
 public sealed class SynthAmbushAchievement:BaseServerAchievement
 {
  /// <summary>
  /// Each entry packs a body instance id with a cloak sequence number, so a phase is counted once
  /// per body.
  /// </summary>
  bool granted;readonly HashSet<long> phases=new HashSet<long>();
  public override void OnInstall(){base.OnInstall();GlobalEventManager.onServerDamageDealt+=Damage;Run.onRunStartGlobal+=Reset;}
  public override void OnUninstall(){GlobalEventManager.onServerDamageDealt-=Damage;Run.onRunStartGlobal-=Reset;base.OnUninstall();}
  void Reset(Run run){phases.Clear();granted=false;}
  void Damage(DamageReport report)
  {
   // Only direct hits count: a non-zero proc chain mask marks an item proc, damage over time is
   // excluded, and the hit must carry AmbushDamage.
   if(granted||!SynthUnlocks.MissionActive||!IsCurrentBody(report.attackerBody)||!Plugin.IsSynth(report.attackerBody)||
    report.damageInfo==null||report.damageInfo.rejected||report.damageDealt<=0||!report.victimBody||report.attackerTeamIndex==report.victimTeamIndex||
    report.damageInfo.procChainMask.mask!=0||report.damageInfo.dotIndex!=DotController.DotIndex.None||
    !DamageAPI.HasModdedDamageType(report.damageInfo,Plugin.AmbushDamage))return;
   SynthController synth=report.attackerBody.GetComponent<SynthController>();if(!synth)return;
   int sequence=synth.CloakSequence;
   GameObject inflictor=report.damageInfo.inflictor;
   if(inflictor)
   {
    SynthProjectileMetadata metadata=inflictor.GetComponent<SynthProjectileMetadata>();
    // A projectile inflictor with metadata supplies its own AmbushSequence, read after Capture,
    // instead of the controller's current CloakSequence.
    if(metadata){metadata.Capture();sequence=metadata.AmbushSequence;}
   }
   // The instance id fills the high 32 bits and the sequence, cast to uint so a negative value
   // doesn't sign-extend, the low 32; id 5 with sequence 3 gives (5<<32)|3.
   long phase=((long)report.attackerBody.GetInstanceID()<<32)|(uint)sequence;
   // A negative sequence never counts, and a repeated phase is ignored, so each cloak phase adds
   // at most one.
   if(sequence<0||!phases.Add(phase))return;
   // granted is set before Grant so later events return at once.
   if(phases.Count>=20){granted=true;Grant();}
  }
 }
 public sealed class SynthEliteAchievement:BaseServerAchievement
 {
  int kills;bool granted;
  public override void OnInstall(){base.OnInstall();GlobalEventManager.onCharacterDeathGlobal+=Death;Run.onRunStartGlobal+=Reset;}
  public override void OnUninstall(){GlobalEventManager.onCharacterDeathGlobal-=Death;Run.onRunStartGlobal-=Reset;base.OnUninstall();}
  void Reset(Run run){kills=0;granted=false;}
  void Death(DamageReport report)
  {
   if(granted||!SynthUnlocks.MissionActive||!IsCurrentBody(report.attackerBody)||!Plugin.IsSynth(report.attackerBody)||!report.victimBody||!report.victimBody.isElite||report.attackerTeamIndex==report.victimTeamIndex)return;
   if(++kills>=10){granted=true;Grant();}
  }
 }
 public sealed class SynthDisengageAchievement:BaseServerAchievement
 {
  /// <summary>
  /// Maps a victim's instance id to the time its Disengage window ends.
  /// </summary>
  int kills;bool granted;readonly Dictionary<int,float>targets=new Dictionary<int,float>();
  public override void OnInstall(){base.OnInstall();GlobalEventManager.onServerDamageDealt+=Damage;GlobalEventManager.onCharacterDeathGlobal+=Death;Run.onRunStartGlobal+=Reset;}
  public override void OnUninstall(){GlobalEventManager.onServerDamageDealt-=Damage;GlobalEventManager.onCharacterDeathGlobal-=Death;Run.onRunStartGlobal-=Reset;base.OnUninstall();}
  void Reset(Run run){targets.Clear();kills=0;granted=false;}
  bool Valid(DamageReport r)=>!granted&&SynthUnlocks.MissionActive&&IsCurrentBody(r.attackerBody)&&Plugin.IsSynth(r.attackerBody)&&r.victimBody&&r.attackerTeamIndex!=r.victimTeamIndex&&r.damageInfo!=null&&!r.damageInfo.rejected&&r.damageDealt>0;
  static bool Disengage(DamageReport r)=>r.damageInfo.dotIndex==DotController.DotIndex.None&&r.damageInfo.procChainMask.mask==0&&DamageAPI.HasModdedDamageType(r.damageInfo,Plugin.DisengageDamage);
  void Damage(DamageReport r)
  {
   if(!Valid(r)||!Disengage(r))return;
   List<int>expired=new List<int>();
   // Expired entries are collected first, since the dictionary can't be changed while it is
   // enumerated.
   foreach(KeyValuePair<int,float> item in targets)if(item.Value<Time.time)expired.Add(item.Key);
   foreach(int id in expired)targets.Remove(id);
   // A new hit restarts the victim's window at 3 seconds.
   targets[r.victimBody.GetInstanceID()]=Time.time+3;
  }
  void Death(DamageReport r)
  {
   if(!Valid(r))return;int id=r.victimBody.GetInstanceID();float expiry;
   // A killing blow from Disengage counts directly; otherwise the victim needs an unexpired
   // window, inclusive of the end time.
   bool disengaged=Disengage(r)||(targets.TryGetValue(id,out expiry)&&expiry>=Time.time);
   // The entry is dropped whether or not the kill counted.
   targets.Remove(id);
   if(disengaged&&++kills>=15){granted=true;Grant();}
  }
 }
 public sealed class SynthTeleporterAchievement:BaseServerAchievement
 {
  bool granted;readonly HashSet<int> charged=new HashSet<int>();
  public override void OnInstall(){base.OnInstall();TeleporterInteraction.onTeleporterChargedGlobal+=Charged;Run.onRunStartGlobal+=Reset;}
  public override void OnUninstall(){TeleporterInteraction.onTeleporterChargedGlobal-=Charged;Run.onRunStartGlobal-=Reset;base.OnUninstall();}
  void Reset(Run run){charged.Clear();granted=false;}
  void Charged(TeleporterInteraction teleporter)
  {
   CharacterBody body=GetCurrentBody();
   // Charged teleporters are keyed by instance id, so a repeated charge event for the same
   // teleporter adds nothing.
   if(granted||!SynthUnlocks.MissionActive||!teleporter||!Plugin.IsSynth(body)||!body.healthComponent||!body.healthComponent.alive||!charged.Add(teleporter.GetInstanceID()))return;
   if(charged.Count>=3){granted=true;Grant();}
  }
 }
}
