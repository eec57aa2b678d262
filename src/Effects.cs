using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
namespace SynthSurvivor
{
 // Purple flame that burns upward. Closing emission lets the last flames die out.
 public static class SynthMagicFx
 {
  static Material flame; static Texture2D soft;
  static Texture2D Soft()
  {
   if (soft) return soft; soft=new Texture2D(32,32,TextureFormat.RGBA32,false);
   // A 32x32 map with its centre at 15.5 sits between the middle pixels, so the falloff is
   // symmetric; a middle pixel, about 0.71 out, gets alpha (1-0.046)^1.6, about 0.93.
   var p=new Color[1024]; for(int y=0;y<32;y++)for(int x=0;x<32;x++)
    {
    // Soft falloff with no hard rim.
    float a=Mathf.Pow(Mathf.Clamp01(1f-Vector2.Distance(new Vector2(x,y),new Vector2(15.5f,15.5f))/15.5f),1.6f);
    p[y*32+x]=new Color(1f,1f,1f,a); // glowing-white core -- the hue comes from the tint and the fade
    }
   soft.SetPixels(p); soft.Apply(); return soft;
  }
  public static Material Flame
  {
   get
   {
    // Copies the default sprite material from a throwaway renderer so no shader has to be named;
    // the copy outlives the source object.
    if (!flame) { var src=new GameObject("SynthFlameMaterialSource"); var sr=src.AddComponent<SpriteRenderer>();
     flame=new Material(sr.sharedMaterial){name="SynthVioletFlame"}; flame.mainTexture=Soft(); Object.Destroy(src); }
    return flame;
   }
  }
  // Soft inverted-cone flames. `life` is lifetime; the caller closes emission (Stop) to let the
  // last ones die out.
  public static ParticleSystem Flames(Transform parent,Vector3 position,float size,float rate,float life)
  {
   var flames=new GameObject("SynthVioletFlames"); flames.transform.SetParent(parent,false); flames.transform.position=position;
   flames.transform.rotation=Quaternion.LookRotation(Vector3.up); // the cone emits along local Z, so face forward = up
   // Stopped and cleared before the modules are set, then started once by Play at the end.
   var p=flames.AddComponent<ParticleSystem>(); p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
   // With life 1.2 the flames live between 0.42 and 0.9 seconds.
   var m=p.main; m.playOnAwake=true; m.startLifetime=new ParticleSystem.MinMaxCurve(0.35f*life,0.75f*life);
   m.startSpeed=new ParticleSystem.MinMaxCurve(0.6f,1.8f); m.startSize=new ParticleSystem.MinMaxCurve(0.25f*size,0.6f*size);
   m.startColor=new ParticleSystem.MinMaxGradient(new Color(0.95f,0.7f,1f,0.9f),new Color(0.55f,0.15f,1f,0.7f));
   // World space leaves emitted flames in place when the parent moves; at 45 per second and at
   // most 0.9 seconds each, about 40 are alive, under the cap of 80.
   m.simulationSpace=ParticleSystemSimulationSpace.World; m.maxParticles=80; m.gravityModifier=-0.15f; // negative rises
   var e=p.emission; e.rateOverTime=rate;
   var sh=p.shape; sh.shapeType=ParticleSystemShapeType.Cone; sh.angle=14f; sh.radius=0.35f*size;
   var sl=p.sizeOverLifetime; sl.enabled=true; sl.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.Linear(0,1f,1,0f));
   var cl=p.colorOverLifetime; cl.enabled=true;
   var g=new Gradient(); g.SetKeys(new[]{new GradientColorKey(new Color(1f,0.9f,1f),0f),new GradientColorKey(new Color(0.6f,0.15f,1f),0.45f),new GradientColorKey(new Color(0.2f,0.02f,0.4f),1f)},
    new[]{new GradientAlphaKey(1f,0f),new GradientAlphaKey(0.7f,0.5f),new GradientAlphaKey(0f,1f)});
   cl.color=g; // pale -> violet -> dark smoke
   var r=p.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial=Flame; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
   p.Play(); return SynthTint.Apply(p);
  }
  // Ray from above so the flames sit ON the surface, not on a point that might be below it.
  // Falls back to the given position if there is no ground.
  public static Vector3 Ground(Vector3 p)
  {
   var origin=p+Vector3.up*4f;
   // Only the world layer, from 4 above down to 8 below the point.
   return Physics.Raycast(origin,Vector3.down,out var hit,12f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?hit.point:p;
  }
 }
 public sealed class SynthDomeBlast : MonoBehaviour
 {
  private float began,radius,life; private Transform sphere; private Light light_;
  public static void Create(Vector3 at,float radius,float life)
  {
   var o=new GameObject("SynthDomeBlast"); o.transform.position=at;
   var burst=o.AddComponent<SynthDomeBlast>(); burst.began=Time.time; burst.radius=radius; burst.life=life;
   // A lit dome. It must not cast a shadow.
   var sphere=GameObject.CreatePrimitive(PrimitiveType.Sphere); var col=sphere.GetComponent<Collider>(); if (col) Object.Destroy(col);
   sphere.transform.SetParent(o.transform,false);
   var dome=SynthVeilField.DomeMaterial();
   var r=sphere.GetComponent<MeshRenderer>(); r.sharedMaterial=dome?dome:SynthVisuals.Glow; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
   burst.sphere=sphere.transform;
   burst.light_=o.AddComponent<Light>(); burst.light_.color=new Color(0.7f,0.35f,1f); burst.light_.range=radius*2.5f; burst.light_.intensity=9f;
   SynthTint.Apply(o);
  }
  void Update()
  {
   float t=(Time.time-began)/life;
   if (t>=1f) { Destroy(gameObject); return; }
   // Cubic ease-out: at t=0.5 the dome has 87.5% of its full size.
   float e=1f-Mathf.Pow(1f-t,3f);
   sphere.localScale=Vector3.one*radius*2f*e; // diameter = radius*2
   if (light_) light_.intensity=9f*(1f-t);
   // At t=0.8 the size is multiplied by 1.2, reaching 1.4 at the end.
   if (t>0.6f) sphere.localScale*=1f+(t-0.6f); // swells away rather than shrinking into the centre, so it reads as a release
  }
 }
 // A burning field for 4 seconds. It damages once per half second.
 public sealed class SynthBurningGround : MonoBehaviour
 {
  public const float Duration=4f,BaseRadius=9.75f; // 13 x 0.75
  public const float Tick=0.5f,Coefficient=0.5f;
  private float Radius=>BaseRadius*size;
  private CharacterBody owner;
  private Vector3 centre;
  private float began,nextTick,size=1f;
  private List<ParticleSystem> flames=new List<ParticleSystem>();
  private List<LineRenderer> cracks=new List<LineRenderer>();
  private List<Vector3[]> crackPaths=new List<Vector3[]>();
  public static void Create(CharacterBody owner,Vector3 centre)
  {
   var o=new GameObject("SynthBurningGround");
   var z=o.AddComponent<SynthBurningGround>(); z.owner=owner; z.size=SynthArsenal.Size(owner);
   // The first damage tick comes half a second after placement, not on the first frame.
   z.centre=centre; z.began=Time.time; z.nextTick=Time.time+Tick;
   o.transform.position=centre; // keep the transform inside the field
   z.flames.Add(SynthMagicFx.Flames(o.transform,SynthMagicFx.Ground(centre),2.2f,45f,1.2f));
   for (int i=0;i<18;i++)
    {
    float a=i*Mathf.PI*2f/18f+UnityEngine.Random.Range(-0.15f,0.15f); float r=UnityEngine.Random.Range(1.2f,z.Radius*0.95f); // spread across the field, not one ring per arm
    z.flames.Add(SynthMagicFx.Flames(o.transform,SynthMagicFx.Ground(centre+new Vector3(Mathf.Cos(a)*r,0f,Mathf.Sin(a)*r)),UnityEngine.Random.Range(0.8f,1.4f),UnityEngine.Random.Range(10f,18f),1f));
    }
   // Hairline fractures -- many, thin and pale, running outward from the centre, each along its
   // own ragged path.
   for (int i=0;i<14;i++)
   {
    float a=i*Mathf.PI*2f/14f+UnityEngine.Random.Range(-0.12f,0.12f);
    var path=new Vector3[6];
    for (int s=0;s<6;s++)
    {
     // Six points at 0, R/5 up to R; the wander alternates sign, so each crack zigzags. The 0.06
     // lift keeps the line above the ground surface.
     float d=s*z.Radius/5f; float wander=(s%2==0?1:-1)*UnityEngine.Random.Range(0.04f,0.12f);
     path[s]=SynthMagicFx.Ground(centre+new Vector3(Mathf.Cos(a+wander)*d,0f,Mathf.Sin(a+wander)*d))+Vector3.up*0.06f;
    }
    var lr=new GameObject("MagicCrack").AddComponent<LineRenderer>();
    lr.transform.SetParent(o.transform,false); lr.useWorldSpace=true; lr.positionCount=2;
    lr.sharedMaterial=SynthAirSlash.Material; lr.widthCurve=new AnimationCurve(new Keyframe(0,1f),new Keyframe(1,0.1f));
    lr.widthMultiplier=0.22f; lr.startColor=new Color(1f,0.85f,1f,1f); lr.endColor=new Color(0.6f,0.15f,1f,0.8f);
    z.cracks.Add(lr); z.crackPaths.Add(path);
   }
   SynthTint.Apply(o);
  }
  private void Update()
  {
   SynthTint.Use(owner);
   float t=Time.time-began;
   // The 4-second burn plus a 1.2-second fade, the longest flame lifetime, so the stopped flames
   // can die out before the object goes.
   if (t>Duration+1.2f) { Destroy(gameObject); return; }
   float grow=Mathf.Clamp01(t/0.3f),fade=t>Duration?1f-Mathf.Clamp01((t-Duration)/1.2f):1f,pulse=0.75f+0.25f*Mathf.Sin(t*9f);
   for (int i=0;i<cracks.Count;i++)
   {
    // At least two points so a line is always drawn; at t=0.2, grow is 0.67 and 4 of the 6 points
    // show.
    var path=crackPaths[i]; int drawn=Mathf.Max(2,Mathf.CeilToInt(grow*path.Length));
    cracks[i].positionCount=drawn;
    for (int s=0;s<drawn;s++) cracks[i].SetPosition(s,path[s]);
    cracks[i].widthMultiplier=0.22f*pulse*fade;
    var c=cracks[i].startColor; c.a=fade; cracks[i].startColor=c;
   }
   if (t>Duration) foreach (var f in flames) if (f && f.isEmitting) f.Stop(true,ParticleSystemStopBehavior.StopEmitting); // let them burn out
  }
  private void FixedUpdate()
  {
   SynthTint.Use(owner);
   // Damage is server-side and stops at Duration, while the visuals keep fading.
   if (!NetworkServer.active||!owner||Time.time>began+Duration||Time.time<nextTick) return;
   nextTick=Time.time+Tick;
   // Several bullseye hurtboxes can share one health component; the set limits each body to one
   // hit per tick.
   var seen=new HashSet<HealthComponent>();
   foreach (var box in HurtBox.readOnlyBullseyesList)
   {
    if (!box||!box.healthComponent||!box.healthComponent.alive||box.teamIndex==owner.teamComponent.teamIndex||!seen.Add(box.healthComponent)) continue;
    var d=box.transform.position-centre;
    // A cylinder check: horizontal distance within the radius and at most 4 above or below the
    // centre.
    if (new Vector2(d.x,d.z).magnitude>Radius||Mathf.Abs(d.y)>4f) continue;
    BladeDancer.Hit(owner,box,Coefficient,0.2f,DamageSource.Special);
   }
  }
 }
 // Reusable VFX pieces for the larger arsenal readings.
 public static class SynthFx
 {
  // A sword with a trail, held flying point-forward.
  public static Transform TrailSword(Transform parent,string name,Vector3 pos,float scale,float trailTime=0.22f)
  {
   var sword=SynthVisuals.Sword(parent,name,pos,Quaternion.identity,scale);
   // Point aims the sword's local up along its flight, so the trail sits one unit along the blade
   // axis.
   var trail=new GameObject("Trail").transform; trail.SetParent(sword,false); trail.localPosition=Vector3.up*1f;
   var tr=trail.gameObject.AddComponent<TrailRenderer>(); tr.time=trailTime; tr.startWidth=0.12f*scale+0.05f; tr.endWidth=0f;
   tr.minVertexDistance=0.05f; tr.sharedMaterial=SynthAirSlash.Material;
   var g=new Gradient(); g.SetKeys(new[]{new GradientColorKey(new Color(0.98f,0.85f,1f),0f),new GradientColorKey(new Color(0.5f,0.12f,1f),1f)},
    new[]{new GradientAlphaKey(0.9f,0f),new GradientAlphaKey(0f,1f)}); tr.colorGradient=g;
   return SynthTint.Apply(sword);
  }
  public static void Point(Transform sword,Vector3 dir)
  {if (dir.sqrMagnitude>1e-6f) sword.rotation=Quaternion.FromToRotation(Vector3.up,dir.normalized);}
  // Sphere damage at a point, once per enemy.
  public static void Area(CharacterBody owner,Vector3 at,float radius,float coefficient,float proc,DamageSource source,System.Action<CharacterBody> each=null)
  {
   // Damage and the per-body callback happen only on the server; the callback gets only bodies
   // that were hit.
   if (!NetworkServer.active||!owner) return;
   var seen=new HashSet<HealthComponent>();
   foreach (var box in HurtBox.readOnlyBullseyesList)
   {
    if (!box||!box.healthComponent||!box.healthComponent.alive||box.teamIndex==owner.teamComponent.teamIndex||!seen.Add(box.healthComponent)) continue;
    if (Vector3.Distance(box.transform.position,at)>radius) continue;
    BladeDancer.Hit(owner,box,coefficient,proc,source);
    if (each!=null&&box.healthComponent.body) each(box.healthComponent.body);
   }
  }
  public static void Line(CharacterBody owner,Vector3 from,Vector3 to,float width,float coefficient,float proc,HashSet<HealthComponent> seen)
  {
   if ((to-from).sqrMagnitude<1e-6f) return;
   foreach (var c in Physics.OverlapCapsule(from,to,width,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
   {
    var box=c.GetComponent<HurtBox>();
    if (!box||!box.healthComponent||!box.healthComponent.alive||box.healthComponent==owner.healthComponent||box.teamIndex==owner.teamComponent.teamIndex||!seen.Add(box.healthComponent)) continue;
    // The slash effect runs on every peer; only the server applies the damage.
    SynthAirSlash.Create(box.transform.position,1.8f); // the hit reads on every peer
    if (NetworkServer.active) BladeDancer.Hit(owner,box,coefficient,proc,DamageSource.Secondary);
   }
  }
 }
 // Drops the blade cage on the current target.
 public sealed class BladeCageCast : SynthCast
 {
  public override void OnEnter()
  {
   base.OnEnter();
   control.Animate("Cage",0.9f,0);
   SynthCage.Create(characterBody,SynthArsenal.Target(characterBody));
   Gesture("PalmBlastPrep","FireGauntlet.playbackRate",0.3f);
  }
  public override void FixedUpdate()
  {
   base.FixedUpdate();
   // The state ends after 0.35 seconds; the cage lives on in its own object.
   if (isAuthority&&fixedAge>=0.35f) outer.SetNextStateToMain();
  }
  public override void OnExit()
  {Gesture("PalmBlastFinish","FireGauntlet.playbackRate",0.3f);base.OnExit();}
 }
 // The swords fly out and land in a ring, hold in place for a beat, then close hard and burst out.
 // The binding pass only roots; only the rip deals damage.
 public sealed class SynthCage : MonoBehaviour
 {
  private float Radius=>BaseRadius*size;
  private CharacterBody owner;
  private Vector3 centre;
  private float began,size=1f;
  public const float BaseRadius=4.5f;
  public const float Fly=0.25f,Hold=1.4f,Rip=0.22f,Coefficient=4f;
  private readonly List<Transform> swords=new List<Transform>();
  private readonly List<Vector3> start=new List<Vector3>();
  private readonly List<Vector3> post=new List<Vector3>();
  private LineRenderer threads;
  private bool bound,ripped;
  public static void Create(CharacterBody owner,Vector3 at)
  {
   var o=new GameObject("SynthBladeCage");
   var c=o.AddComponent<SynthCage>(); c.owner=owner; c.size=SynthArsenal.Size(owner); c.centre=SynthMagicFx.Ground(at); c.began=Time.time;
   var arsenal=owner.GetComponent<SynthArsenal>();
   int count=BladeDomain.Swords(arsenal);
   // Hides the held swords for the whole cage, 0.25+1.4+0.22+0.3 = 2.17 seconds, which outlasts
   // the cage's own 2.12 seconds.
   if (arsenal) arsenal.HideUntil=Time.time+Fly+Hold+Rip+0.3f;
   for (int i=0;i<count;i++)
    {
    float a=i*Mathf.PI*2f/count;
    var landing=SynthMagicFx.Ground(c.centre+new Vector3(Mathf.Cos(a),0f,Mathf.Sin(a))*c.Radius);
    c.post.Add(landing);
    c.start.Add(SynthVisuals.SlotPosition(owner,i,owner.corePosition+Vector3.up));
    c.swords.Add(SynthFx.TrailSword(o.transform,"CageSword"+i,c.start[i],1.4f,0.22f));
    }
   c.threads=o.AddComponent<LineRenderer>(); c.threads.useWorldSpace=true; c.threads.loop=true; c.threads.positionCount=count;
   c.threads.widthMultiplier=0.06f; c.threads.sharedMaterial=SynthAirSlash.Material;
   c.threads.endColor=c.threads.startColor=new Color(0.8f,0.45f,1f,0.9f); c.threads.enabled=false;
   SynthTint.Apply(o);
  }
  private void Update()
  {
   SynthTint.Use(owner);
   float t=Time.time-began;
   int n=swords.Count;
   for (int i=0;i<n;i++)
   {
    var s=swords[i];
    var landing=post[i]+Vector3.up*1.6f; // close around the target's middle, not its feet
    if (t<Fly)
    {
     // k squared eases in, so the sword speeds up toward its landing.
     float k=t/Fly; var p=Vector3.Lerp(start[i],landing,k*k); // accelerates in, like it were thrown
     SynthFx.Point(s,landing-start[i]+Vector3.down*2f);
     s.position=p;
    }
    else if (t<Fly+Hold)
    { // hovering, pointed down
     s.position=landing+Vector3.up*Mathf.Sin(Time.time*20f+i)*0.02f;
     // A 180-degree turn about X points the blade down; i*72 turns each sword to a different
     // facing.
     s.rotation=Quaternion.Euler(180f,i*72f,0f);
    }
    else
    { // closing inward and rising
     float k=Mathf.Clamp01((t-Fly-Hold)/Rip);
     // Over the bodies, then down through them. The arc starts at the landing and finishes two
     // radii past it, on the far side of the ring.
     var inward=centre*2f-post[i];
     var rise=centre+Vector3.up*2.2f;
     // A quadratic Bezier from the landing over a raised point to the landing mirrored through the
     // centre (centre*2-post), lifted 2.5, so each sword crosses over the target to the far side.
     var p=(1f-k)*(1f-k)*landing+2f*k*(1f-k)*rise+k*k*(inward+Vector3.up*2.5f);
     SynthFx.Point(s,p-s.position); s.position=p;
    }
   }
   // The bound flag makes the binding run once, when flight ends.
   if (t>=Fly&&!bound)
   { // the hold: threads go up taut between them
    bound=true; threads.enabled=true;
    foreach (var p in post) SynthVisuals.Impact(p);
    // Coefficient and proc are both zero, so this pass only roots, with Entangle lasting exactly
    // the hold.
    SynthFx.Area(owner,centre,Radius,0f,0f,DamageSource.Secondary,b=>b.AddTimedBuff(RoR2Content.Buffs.Entangle,Hold));
   }
   if (threads.enabled)
   {
    for (int i=0;i<n;i++) threads.SetPosition(i,post[i]+Vector3.up*(0.9f+0.15f*Mathf.Sin(Time.time*7f+i)));
    threads.widthMultiplier=0.06f+0.03f*Mathf.Sin(Time.time*14f);
   }
   if (t>=Fly+Hold&&!ripped)
   {
    ripped=true; threads.enabled=false;
    // Half a unit wider than the binding ring, to catch bodies at its edge.
    SynthFx.Area(owner,centre,Radius+0.5f,Coefficient,1f,DamageSource.Secondary);
    for (int i=0;i<10;i++) { var a=UnityEngine.Random.insideUnitCircle*Radius; SynthAirSlash.Create(centre+new Vector3(a.x,UnityEngine.Random.Range(0.4f,2.4f),a.y),UnityEngine.Random.Range(2.5f,4.5f)); }
    RoR2.Util.PlaySound("Play_merc_sword_impact",gameObject);
   }
   if (t>Fly+Hold+Rip+0.25f) Destroy(gameObject);
  }
 }
 // Holds the swords out in front as a lance that grows with charge, and fires it on release.
 public sealed class SwordLanceCharge : SynthCast
 {
  public const float MaxCharge=1.5f;
  private float charge;
  private GameObject root;
  private List<Transform> lance=new List<Transform>();
  public override void OnEnter()
  {
   base.OnEnter();
   root=new GameObject("SynthLanceCharge");
   int n=BladeDomain.Swords(arsenal);
   for (int i=0;i<n;i++)
    lance.Add(SynthFx.TrailSword(root.transform,"LanceSword"+i,SynthVisuals.SlotPosition(characterBody,i,characterBody.corePosition),1.2f,0.1f));
   // Stays hidden until OnExit sets a finite time.
   arsenal.HideUntil=float.MaxValue; // the kernel swords are the lance now
   Gesture("PalmBlastPrep","FireGauntlet.playbackRate",0.4f);
  }
  public override void Update()
  {
   base.Update();
   if (!root) return;
   // Charge for the visuals comes from age; from 0 to 1 over 1.5 seconds.
   var ray=Plugin.Aim(characterBody); float c=Mathf.Clamp01(age/MaxCharge);
   for (int i=0;i<lance.Count;i++)
    {
    // Swords are spaced 1.35 apart from 0.8 out; the fourth sits at 4.85.
    var goal=characterBody.corePosition+ray.direction*(0.8f+i*1.35f)+Vector3.up*0.1f; // held out in front
    // A frame-rate-independent approach: at 60 fps each frame closes about 21% of the gap.
    lance[i].position=Vector3.Lerp(lance[i].position,goal,1f-Mathf.Exp(-14f*Time.deltaTime));
    SynthFx.Point(lance[i],ray.direction);
    // At full charge the scale is 1.45, shivering by 0.05.
    lance[i].localScale=Vector3.one*(1.2f+0.25f*c+0.05f*Mathf.Sin(Time.time*30f+i)*c); // grows, and shivers at full
    }
  }
  public override void FixedUpdate()
  {
   base.FixedUpdate();
   charge=Mathf.Min(MaxCharge,fixedAge);
   if (!isAuthority) return;
   // Releasing ends the charge after a 0.12-second grace; it ends by force at 2.5 seconds, though
   // charge stops growing at 1.5.
   if ((!inputBank.skill2.down&&fixedAge>0.12f)||fixedAge>=2.5f) outer.SetNextStateToMain();
  }
  public override void OnExit()
  {
   var ray=Plugin.Aim(characterBody);
   // SynthLance takes over the swords and root; it adds itself to the root and destroys it.
   SynthLance.Fire(characterBody,lance,root,ray.direction,charge/MaxCharge);
   arsenal.HideUntil=Time.time+1.2f; // covers the short beam, then the swords return
   Gesture("PalmBlastFinish","FireGauntlet.playbackRate",0.4f);
   base.OnExit();
  }
 }
 // The fired lance flies forward, piercing everything on its path; where it stops, the swords
 // return to their slots.
 public sealed class SynthLance : MonoBehaviour
 {
  private CharacterBody owner;
  private List<Transform> swords;
  private Vector3 dir;
  private float range,coefficient,began,traveled;
  private bool split;
  private Vector3 previous;
  private readonly HashSet<HealthComponent> seen=new HashSet<HealthComponent>();
  public static void Fire(CharacterBody owner,List<Transform> swords,GameObject root,Vector3 dir,float charge)
  {
   if (!root) return;
   var l=root.AddComponent<SynthLance>(); l.owner=owner; l.swords=swords; l.dir=dir.normalized;
   // No charge gives a range of 30 and coefficient 3; full charge gives 75 and 9.
   l.range=30f+45f*charge; l.coefficient=3f+6f*charge; l.began=Time.time;
   l.previous=swords.Count>0?swords[swords.Count-1].position:owner.corePosition;
   Util.PlaySound("Play_merc_m1_hard_swing",owner.gameObject); // committed thrust, not the light slash
  }
  private void Update()
  {
   SynthTint.Use(owner);
   if (!owner) { Destroy(gameObject); return; }
   float dt=Time.deltaTime;
   if (!split)
   {
    float step=95f*dt; traveled+=step;
    foreach (var s in swords) { s.position+=dir*step; SynthFx.Point(s,dir); }
    // The last sword is the farthest out, so the tip is 1.2 ahead of it.
    var tip=swords.Count>0?swords[swords.Count-1].position+dir*1.2f:previous;
    // The capsule runs from last frame's tip to this one, so at 95 units per second no body
    // between frames is skipped; the shared seen set limits each health component to one hit per
    // throw.
    SynthFx.Line(owner,previous,tip,1f,coefficient,1f,seen);
    previous=tip;
    // The ray checks one step plus 0.3 ahead, so a wall stops the lance before it passes through
    // on the next frame.
    if (traveled>=range||Physics.Raycast(tip,dir,out var hit,step+0.3f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
    { // landing
     split=true; SynthVisuals.Impact(tip); SynthAirSlash.Create(tip,3f);
     began=Time.time;
    }
   }
   else
   {
    float k=Time.time-began;
    for (int i=0;i<swords.Count;i++)
    {
     var s=swords[i]; var home=SynthVisuals.SlotPosition(owner,i,owner.corePosition);
     var delta=home-s.position; // measured BEFORE moving
     // Outer swords move faster, 40+4i per second, since they start farther from home.
     s.position=Vector3.MoveTowards(s.position,home,(40f+i*4f)*dt);
     SynthFx.Point(s,-delta);
     // Scaled to zero rather than destroyed; the root's destruction at 1.5 seconds removes them
     // all.
     if (delta.magnitude<0.5f) s.localScale=Vector3.zero; // back home: hidden
    }
    if (k>1.50f) Destroy(gameObject);
   }
  }
 }
}
