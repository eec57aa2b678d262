/*
 * Procedural hand poses and small weapon-rig animations, driven by a normalized motion time t from
 * 0 to 1 instead of keyframed clips. Apply receives the caller's current right and left hand
 * positions and rotations by ref, then either offsets them or blends them toward targets for the
 * named motion. A recoil kick is layered on top as its last step. Ease supplies the smoothed
 * phases most motions use, and ShotPulse turns a fire fraction into a recoil arch. Carry, Fist and
 * Crossbow give the carry pose, a clench amount and the crossbow's bolt and string state, and some
 * branches read Time.time or SynthController hand timers instead of t.
 */
using UnityEngine;
namespace SynthSurvivor {
 public static class SynthAnimations {
  /// <summary>
  /// Fire constants are fractions of normalized time at which a shot happens; ShotPulse and
  /// Crossbow keep recoil and the reload at rest before them.
  /// </summary>
  public const float PrimaryInterval=0.14f;public const float PrimaryFire=0.6f,VolleyFire=0.35f,NightFire=0.2f,ImpaleFire=0.38f;
  /// <summary>
  /// Clamped smootherstep 6t^5-15t^4+10t^3 has zero slope at both ends, and Ease(0.5) is 0.5.
  /// Inputs outside 0..1 hold at 0 or 1, which lets later phases be written as
  /// Ease((t-start)/length).
  /// </summary>
  public static float Ease(float t){t=Mathf.Clamp01(t);return t*t*t*(t*(t*6-15)+10);}
  public static Vector3 Rest(int side,bool fps){return fps?new Vector3(side*0.34f,-0.2f,0.55f):new Vector3(side*0.27f,1.075f,0.38f);}
  public static Quaternion RestRotation(int side){return Quaternion.Euler(2,-side,0);}
  /// <summary>
  /// Returns zero until phase reaches fire, then one sine arch over the remaining phase: with fire
  /// 0.6, phase 0.8 maps to 0.5 and gives the peak of 1, and phase 1 returns to 0.
  /// </summary>
  public static float ShotPulse(float phase,float fire){return phase<fire?0:Mathf.Sin(Mathf.Clamp01((phase-fire)/(1-fire))*Mathf.PI);}
  /// <summary>
  /// Motions match by exact string in independent if blocks, so an unknown name only gets the
  /// recoil step. hand 0 is the right hand (r, rr) and 1 the left (l, lr).
  /// </summary>
  public static void Apply(string motion,float t,int hand,bool fps,SynthController control,bool recoil,ref Vector3 r,ref Vector3 l,ref Quaternion rr,ref Quaternion lr) {
   // The hand reaches from the carry pose over t 0..0.38, then follows a quadratic Bezier from
   // naturalPosition through reach to grip over 0.44..0.61, and returns from 0.78. Its incoming
   // rotation is replaced by the carry rotation first, so aiming and release both blend against
   // it.
   if(motion=="Shot"){int s=hand==0?1:-1;Vector3 c;Quaternion rot;Carry(s,0,0,0,out c,out rot);if(hand==0)rr=rot;else lr=rot;Vector3 naturalPosition=new Vector3(s*0.44f,1.47f,-0.24f),reach=new Vector3(s*0.48f,1.55f,0.42f),grip=new Vector3(s*0.08f,1.47f,0.8f);float reachPhase=Ease(t/0.38f),gripPhase=Ease((t-0.44f)/0.17f),release=Ease((t-0.78f)/0.22f);Vector3 pos=Vector3.Lerp(c,naturalPosition,reachPhase);if(gripPhase>0){float u=gripPhase,v=1-gripPhase;pos=v*v*naturalPosition+2*u*v*reach+u*u*grip;}pos=Vector3.Lerp(pos,c,release);Quaternion aim=Quaternion.Slerp(Quaternion.Euler(-30*reachPhase,s*55*reachPhase,-s*35*reachPhase),Quaternion.Euler(-85,-s*12,0),gripPhase);if(hand==0){r=pos;rr=Quaternion.Slerp(Quaternion.Slerp(rr,aim,Mathf.Max(reachPhase,gripPhase)),rr,release);}else{l=pos;lr=Quaternion.Slerp(Quaternion.Slerp(lr,aim,Mathf.Max(reachPhase,gripPhase)),lr,release);}}
   // The swinging hand's incoming pose is saved and the hand eases to its start point by t 0.32,
   // then follows the arc rest-apex-across. Switching on pass>0 causes no jump because the arc
   // starts at rest, where reach is already 1; release blends back to the saved pose.
   if(motion=="SlashL"||motion=="SlashR"){int side=motion=="SlashL"?-1:1;float reach=Ease(t/.32f),pass=Ease(Mathf.Clamp01((t-.32f)/.26f)),release=Ease(Mathf.Clamp01((t-.62f)/.38f));Vector3 rest=fps?new Vector3(side*.3f,-.1f,.4f):new Vector3(side*.38f,1.5f,.16f),across=fps?new Vector3(-side*.3f,-.3f,.62f):new Vector3(-side*.42f,1.16f,.52f),apex=fps?new Vector3(0,-.16f,.72f):new Vector3(0,1.32f,.64f);Vector3 trace=(1-pass)*(1-pass)*rest+2*pass*(1-pass)*apex+pass*pass*across;Quaternion cut=Quaternion.Slerp(Quaternion.Euler(-25,side*45,-side*70),Quaternion.Euler(35,-side*45,-side*80),pass);if(side>0){Vector3 op=r;Quaternion orr=rr;r=Vector3.Lerp(Vector3.Lerp(op,rest,reach),trace,pass>0?1:0);r=Vector3.Lerp(r,op,release);rr=Quaternion.Slerp(Quaternion.Slerp(orr,cut,reach),orr,release);}else{Vector3 op=l;Quaternion orr=lr;l=Vector3.Lerp(Vector3.Lerp(op,rest,reach),trace,pass>0?1:0);l=Vector3.Lerp(l,op,release);lr=Quaternion.Slerp(Quaternion.Slerp(orr,cut,reach),orr,release);}}
   // Ignores t and follows SynthModel.FeralPhase; the left hand is offset by pi so the hands
   // alternate, and lift is nonzero only while the sine is negative.
   if(motion=="Feral"){float weave=SynthModel.FeralPhase;for(int s=-1;s<=1;s+=2){float q=weave+(s>0?0:Mathf.PI),swing=Mathf.Cos(q),lift=Mathf.Max(0,-Mathf.Sin(q));Vector3 wp=fps?new Vector3(s*.21f,-.44f+lift*.1f,.5f+swing*.16f):new Vector3(s*.19f,.14f+lift*.26f,.42f+swing*.36f);Quaternion wr=Quaternion.Euler(55+25*swing,0,-s*8);if(s>0){r=wp;rr=wr;}else{l=wp;lr=wr;}}}
  if(motion=="BladeCast"||motion=="BladeRecall"){float lift=Mathf.Sin(t*Mathf.PI);bool recall=motion=="BladeRecall";r+=new Vector3(recall?-.1f:.08f,.16f,recall?-.16f:.2f)*lift;l+=new Vector3(recall?.1f:-.08f,.16f,recall?-.16f:.2f)*lift;rr=rr*Quaternion.Euler(-35*lift,30*lift,-15*lift);lr=lr*Quaternion.Euler(-35*lift,-30*lift,15*lift);}
  if(motion=="StarAim"){float h=Ease(t/.08f);r+=new Vector3(-.09f,.23f,.1f)*h;l+=new Vector3(.09f,.23f,.1f)*h;rr=rr*Quaternion.Euler(-50*h,-12*h,-12*h);lr=lr*Quaternion.Euler(-50*h,12*h,12*h);}
  if(motion=="StarRelease"){float w=Mathf.Sin(t*Mathf.PI);r+=new Vector3(-.08f,.26f*(1-t),.22f)*w;l+=new Vector3(.08f,.26f*(1-t),.22f)*w;rr=rr*Quaternion.Euler(-55*w,0,0);lr=lr*Quaternion.Euler(-55*w,0,0);}
  // t splits into three beats: a is the beat index and q the phase within it (t 0.5 gives a 1, q
  // 0.5), and Min keeps t 1 in beat 2. Beat 0 swings the right hand and beat 1 the left, each from
  // a high point along a Bezier to a low one. Beat 2 raises both hands and brings them down
  // together.
  if(motion=="BladeDance"){int a=Mathf.Min(2,(int)(t*3));float q=t*3-a,lift=Ease(q/.12f),strike=Ease(Mathf.Clamp01((q-.12f)/.45f)),settle=Ease(Mathf.Clamp01((q-.8f)/.2f));if(a<2){int s=a==0?1:-1;Vector3 high=new Vector3(s*.7f,1.42f,.05f),cross=new Vector3(0,1.45f,.78f),low=new Vector3(-s*.48f,1.36f,.45f);float st=strike;Vector3 traveled=(1-st)*(1-st)*high+2*st*(1-st)*cross+st*st*low;Quaternion roll=Quaternion.Euler(-10,Mathf.Lerp(s*70,-s*60,st),s*-80);if(s>0){r=Vector3.Lerp(Vector3.Lerp(r,high,lift),traveled,strike>0?1:0);r=Vector3.Lerp(r,Rest(1,false),settle*.6f);rr=roll;}else{l=Vector3.Lerp(Vector3.Lerp(l,high,lift),traveled,strike>0?1:0);l=Vector3.Lerp(l,Rest(-1,false),settle*.6f);lr=roll;}}else for(int s=-1;s<=1;s+=2){Vector3 rest=new Vector3(s*.2f,2.05f,.1f),cross=new Vector3(s*.22f,1.1f,.68f),bp=Vector3.Lerp(Vector3.Lerp(s>0?r:l,rest,lift),cross,strike);Quaternion blade=Quaternion.Euler(Mathf.Lerp(-80,40,strike),0,0);if(s>0){r=bp;rr=blade;}else{l=bp;lr=blade;}}}
   // Surf and Domain bob from Time.time, so they keep moving while t holds still.
   if(motion=="Surf"){float bob=Mathf.Sin(Time.time*2.1f);r+=new Vector3(.2f,-.06f+.02f*bob,-.34f);l+=new Vector3(-.16f,.02f-.02f*bob,.16f);rr=rr*Quaternion.Euler(10,25,-35);lr=lr*Quaternion.Euler(-15,-20,30);}
   if(motion=="Domain"){float cast=Ease(t/.1f)*(1-Ease((t-.9f)/.1f));float pulse=Mathf.Sin(Time.time*2.2f)*.008f;r=Vector3.Lerp(r,new Vector3(.035f,1.4f+pulse,.3f),cast);l=Vector3.Lerp(l,new Vector3(-.035f,1.4f+pulse,.3f),cast);rr=Quaternion.Slerp(rr,Quaternion.Euler(-80,-80,0),cast);lr=Quaternion.Slerp(lr,Quaternion.Euler(-80,80,0),cast);}
   if(motion=="BladeDash"){float ease=Mathf.Sin(t*Mathf.PI);r+=new Vector3(.07f,-.025f,.06f)*ease;l+=new Vector3(-.07f,-.025f,.06f)*ease;rr=rr*Quaternion.Euler(-10*ease,0,-15*ease);lr=lr*Quaternion.Euler(-10*ease,0,15*ease);}
   float rightKick=0,leftKick=0;
 // With a controller, each hand's kick comes from its own timer as age over duration. A hand
 // outside its window keeps zero, so the hands recoil independently of the motion.
 if(control&&recoil){for(int i=0;i<2;i++){float age=Time.time-control.HandStart[i],duration=control.HandDuration[i];if(age<0||duration<=0||age>=duration)continue;float pulse=ShotPulse(age/duration,PrimaryFire);if(i==0)rightKick=pulse;else leftKick=pulse;}}
 else if(motion=="Shot"&&recoil){if(hand==0)rightKick=ShotPulse(t,PrimaryFire);else leftKick=ShotPulse(t,PrimaryFire);}
   // Volley, Night and Impale overwrite the kick with their own fire fraction and strength.
   if(motion=="Volley"){float a=Ease(Mathf.Min(t/VolleyFire,(1-t)/.25f));r+=new Vector3(-.025f,.025f,.035f)*a;l+=new Vector3(.025f,.025f,.035f)*a;if(recoil)rightKick=leftKick=ShotPulse(t,VolleyFire)*1.7f;}
   if(motion=="Night"){float a=recoil?ShotPulse(t,NightFire)*1.4f:0;if(hand==0)rightKick=a;else leftKick=a;}
   if(motion=="Impale"){float a=Ease(Mathf.Min(t/ImpaleFire,(1-t)/.3f));r+=new Vector3(-.08f,.05f,.06f)*a;l+=new Vector3(.03f,-.05f,-.04f)*a;if(recoil)rightKick=ShotPulse(t,ImpaleFire)*2.5f;}
   if(motion=="Recall"){float a=Mathf.Sin(t*Mathf.PI);r+=new Vector3(.07f,.1f,-.08f)*a;l+=new Vector3(-.07f,.1f,-.08f)*a;rr=rr*Quaternion.Euler(-8*a,12*a,12*a);lr=lr*Quaternion.Euler(-8*a,-12*a,-12*a);}
   if(motion=="Dive"){float a=Mathf.Sin(t*Mathf.PI);r+=new Vector3(.045f,-.12f,-.05f)*a;l+=new Vector3(-.045f,-.12f,-.05f)*a;}
   if(motion=="Storm"){r+=new Vector3(.012f,.018f,.015f);l+=new Vector3(-.012f,.018f,.015f);}
   if(motion=="Disengage"){float a=Mathf.Sin(t*Mathf.PI);r+=new Vector3(.06f,-.12f,-.06f)*a;l+=new Vector3(-.06f,-.12f,-.06f)*a;}
   if(motion=="Hook"){float a=Mathf.Sin(t*Mathf.PI);l+=new Vector3(-.025f,.08f,.09f)*a;lr=lr*Quaternion.Euler(-8*a,0,0);}
   if(motion=="Hunt"){float a=Mathf.Sin(t*Mathf.PI);r+=new Vector3(.025f,.07f,-.02f)*a;l+=new Vector3(-.025f,.07f,-.02f)*a;rr=rr*Quaternion.Euler(-8*a,0,0);lr=lr*Quaternion.Euler(-8*a,0,0);}
   // At kick 1 the hand moves 0.045 back and tilts 7 degrees about its local x axis, since the
   // rotation multiplies on the right.
   r+=new Vector3(0,.007f,-.045f)*rightKick;l+=new Vector3(0,.007f,-.045f)*leftKick;rr=rr*Quaternion.Euler(-7*rightKick,0,0);lr=lr*Quaternion.Euler(-7*leftKick,0,0);
  }
  /// <summary>
  /// Air pushes the hand outward and up, and swing moves it forward or back while lifting it by its
  /// absolute value. Sprint raises the hand and lowers the pitch from 85 toward 45 degrees at
  /// sprint 1.
  /// </summary>
  public static void Carry(int side,float swing,float sprint,float air,out Vector3 pos,out Quaternion rot) {
   pos=new Vector3(side*(.3f+.1f*air),1+.1f*sprint+.14f*air,.03f+swing*(.3f+.12f*sprint))+new Vector3(0,.06f*Mathf.Abs(swing),0);
   rot=Quaternion.AngleAxis(-side*90,Vector3.up)*Quaternion.AngleAxis(85-40*sprint,Vector3.right);
  }
  /// <summary>
  /// The clench ramps in over the first 28% of the hand timer (0.5 at 14%), holds at 1 until 65%,
  /// and falls to 0 by 95%. With no controller or an inactive timer it returns 0.
  /// </summary>
  public static float Fist(SynthController control,int hand) {
   if(!control)return 0;float duration=control.HandDuration[hand],age=Time.time-control.HandStart[hand];
   if(duration<=0||age<0||age>=duration)return 0;float t=age/duration;
   return Ease(t/.28f)*(1-Ease(Mathf.Clamp01((t-.65f)/.3f)));
  }
  /// <summary>
  /// The bolt shows before fire and after 0.72. Between those two points the string's second point
  /// moves from z 0.19 back to the drawn -0.06, where it stays at other times.
  /// </summary>
  public static void Crossbow(Transform bow,float phase,float fire) {
   Transform bolt=SynthModel.Find(bow,"LoadedBolt");if(bolt)bolt.gameObject.SetActive(phase<fire||phase>.72f);
   Transform string_=SynthModel.Find(bow,"CrossbowString");
   if(string_){LineRenderer line=string_.GetComponent<LineRenderer>();Vector3 local=new Vector3(0,.07f,-.06f);
    if(phase>=fire&&phase<.72f)local.z=Mathf.Lerp(.19f,-.06f,Ease((phase-fire)/(.72f-fire)));
    line.SetPosition(1,local);
   }
  }
 }
}
