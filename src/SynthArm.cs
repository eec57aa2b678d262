/*
 * Poses one arm of the model with two-bone inverse kinematics so the hand reaches a grip point,
 * then sets each finger joint between an open pose and a closed grip. The constructor measures the
 * bind pose once: bone axes and lengths, rest rotations relative to the model and hand, a hand
 * frame built from the thumb, index and pinky bones, and per-joint finger data. Solve places the
 * hand from the grip target, gets the elbow from Elbow, aims the upper and lower arm, and seats
 * the equipment at the grip. A Capture taken before Solve and a Blend after it fade the result
 * against the earlier pose.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
namespace SynthSurvivor
{
 public sealed class SynthArm
 {
  readonly Transform upper,lower,hand,model,equipment;
  /// <summary>
  /// Directions measured once in bone-local space: each bone's axis toward the next joint, and the
  /// hand frame's pointing, palm-normal and thumb-to-pinky directions relative to hand.
  /// </summary>
  readonly Vector3 upperAxis,lowerAxis,gripInHand,fingerForward,palmNormal,acrossPalm;
  /// <summary>
  /// upperRest is the upper arm's rotation relative to the model, handToGrip turns the grip frame
  /// into the hand rotation, and handToLower is the forearm's rotation as seen from the hand.
  /// </summary>
  readonly Quaternion upperRest,handToGrip,handToLower;
  readonly List<Finger>fingers=new List<Finger>();
  readonly float upperLength,lowerLength;
  /// <summary>
  /// +1 for ".r" and -1 otherwise, so the palm normal points the same way on both mirrored arms
  /// despite the reversed cross product.
  /// </summary>
  readonly int sideSign;
  public SynthArm(Transform root,string side,Transform focus)
  {
   model=root;equipment=focus;sideSign=side==".r"?1:-1;
   upper=SynthModel.Find(root,"upper_arm"+side);lower=SynthModel.Find(root,"lower_arm"+side);hand=SynthModel.Find(root,"hand"+side);
   upperAxis=upper.InverseTransformDirection(lower.position-upper.position).normalized;
   lowerAxis=lower.InverseTransformDirection(hand.position-lower.position).normalized;
   upperLength=Vector3.Distance(upper.position,lower.position);lowerLength=Vector3.Distance(lower.position,hand.position);
   upperRest=Quaternion.Inverse(root.rotation)*upper.rotation;handToLower=Quaternion.Inverse(hand.rotation)*lower.rotation;
   Transform thumb=SynthModel.Find(root,"finger1.1"+side),pinky=SynthModel.Find(root,"finger4.1"+side),indexFinger=SynthModel.Find(root,"finger2.1"+side);
   Vector3 pointing=(indexFinger.position-hand.position).normalized,palm=Vector3.Cross(thumb.position-pinky.position,pointing).normalized*sideSign;
   fingerForward=hand.InverseTransformDirection(pointing);palmNormal=hand.InverseTransformDirection(palm);
   acrossPalm=hand.InverseTransformDirection(Vector3.ProjectOnPlane(thumb.position-pinky.position,pointing).normalized);
   // The grip frame looks along the fingers with the palm as up, so gripRotation*handToGrip gives
   // back the bind hand rotation when gripRotation equals that frame.
   Quaternion modelHandFrame=Quaternion.LookRotation(pointing,palm);handToGrip=Quaternion.Inverse(modelHandFrame)*hand.rotation;
   // The grip point sits 55% of the way from the wrist to the index base, kept in hand-local
   // space.
   gripInHand=hand.InverseTransformPoint(Vector3.Lerp(hand.position,indexFinger.position,0.55f));
   foreach(Transform joint in hand.GetComponentsInChildren<Transform>(true))
   {
    // Only finger and thumb joints are posed, and IK helper bones are skipped.
    string logical=SynthModel.Logical(joint.name);if(!(logical.StartsWith("finger")||logical.StartsWith("thumb"))||logical.Contains("ik")||logical.Contains("IK"))continue;
    Transform child=joint.childCount>0?joint.GetChild(0):null;int segment=1;
    // Depth below the hand: a direct child of hand is segment 1, its child 2, and so on.
    for(Transform p=joint.parent;p!=null&&p!=hand;p=p.parent)segment++;
    // A tip joint has no child, so its direction comes from its parent toward it.
    Vector3 boneDirection=child?(child.position-joint.position).normalized:(joint.position-joint.parent.position).normalized;
    // The digit after "finger", so "finger2.1" gives 2; thumbs get 0.
    int number=logical.StartsWith("finger")?logical[6]-'0':0;
    // LocalRest prefers the same-named bone on the body prefab's model, falling back to this
    // joint's current local rotation.
    Transform template=SynthModel.Find(Plugin.BodyPrefab.GetComponent<ModelLocator>().modelTransform,joint.name);
    fingers.Add(new Finger{Joint=joint,LocalRest=template?template.localRotation:joint.localRotation,FlexAxis=joint.InverseTransformDirection(hand.TransformDirection(Vector3.Cross(fingerForward,-palmNormal).normalized)),HandRest=Quaternion.Inverse(hand.rotation)*joint.rotation,Axis=joint.InverseTransformDirection(boneDirection),RestDirection=hand.InverseTransformDirection(boneDirection),Segment=Mathf.Clamp(segment,1,3),Number=number,Thumb=logical.StartsWith("thumb")});
   }
  }
  public Vector3 GripPosition=>hand.TransformPoint(gripInHand);
  public Quaternion[] Capture()
  {
   // Layout is upper, lower, hand, then fingers in list order; Blend reads its before array by the
   // same indices.
   var r=new Quaternion[3+fingers.Count];r[0]=upper.rotation;r[1]=lower.rotation;r[2]=hand.rotation;
   for(int i=0;i<fingers.Count;i++)r[3+i]=fingers[i].Joint.rotation;
   return r;
  }
  public void Blend(Quaternion[] before,float w)
  {
   // At full weight the solved pose stays as it is.
   if(w>=0.999f)return;
   // The solved pose is read before any bone is set, since a parent's new rotation moves its children.
   var solved=Capture();
   upper.rotation=Quaternion.Slerp(before[0],solved[0],w);lower.rotation=Quaternion.Slerp(before[1],solved[1],w);hand.rotation=Quaternion.Slerp(before[2],solved[2],w);
   for(int i=0;i<fingers.Count;i++)fingers[i].Joint.rotation=Quaternion.Slerp(before[3+i],solved[3+i],w);
  }
  public void Solve(Vector3 grip,Quaternion gripRotation,Vector3 pole,float normalGrip=0)
  {
   // The wrist is the grip minus the hand-local grip offset, rotated and scaled by the hand's
   // world scale.
   Quaternion hand=gripRotation*handToGrip;Vector3 wrist=grip-hand*Vector3.Scale(gripInHand,this.hand.lossyScale);
   Vector3 elbow=Elbow(upper.position,wrist,pole,upperLength,lowerLength);
   // Swinging the rest-oriented upper arm so its axis points at the elbow keeps the twist it has
   // at rest.
   Quaternion upperGlobalRest=model.rotation*upperRest;upper.rotation=Quaternion.FromToRotation(upperGlobalRest*upperAxis,elbow-upper.position)*upperGlobalRest;
   // The forearm's rest comes from the new hand rotation, so forearm twist follows the hand before
   // the forearm is aimed at the wrist.
   Quaternion lowerGlobalRest=hand*handToLower;lower.rotation=Quaternion.FromToRotation(lowerGlobalRest*lowerAxis,wrist-lower.position)*lowerGlobalRest;this.hand.rotation=hand;
   // If equipment is a child of hand, these values put it at the grip point with world rotation
   // equal to gripRotation.
   equipment.localRotation=Quaternion.Inverse(handToGrip);equipment.localPosition=gripInHand;
   foreach(Finger finger in fingers)
   {
    Quaternion actualHand=this.hand.rotation*finger.HandRest;
    // Open pose: the thumb angles across the palm; the other fingers fan slightly, finger 1 by
    // +0.0375 and finger 4 by -0.0375 along acrossPalm.
    Vector3 normalPosture=finger.Thumb?(fingerForward*0.65f+acrossPalm*0.7f).normalized:(fingerForward+acrossPalm*((2.5f-finger.Number)*0.025f)).normalized;
    Quaternion normalGoal=Quaternion.FromToRotation(actualHand*finger.Axis,this.hand.rotation*normalPosture)*actualHand;
    Quaternion normalLocal=Quaternion.Inverse(finger.Joint.parent.rotation)*normalGoal;
    // Closed grip curls each joint about its flex axis by segment: 72, 92 or 65 degrees.
    float curl=finger.Segment==1?72f:finger.Segment==2?92f:65f;Quaternion gripLocal=finger.LocalRest*Quaternion.AngleAxis(curl,finger.FlexAxis);
    if(finger.Thumb)
    {
     // The thumb is aimed rather than curled: forward, toward the pinky side and below the palm.
     Vector3 thumbGrip=(fingerForward*0.50f-acrossPalm*0.65f-palmNormal*0.20f).normalized;
     gripLocal=Quaternion.Inverse(finger.Joint.parent.rotation)*(Quaternion.FromToRotation(actualHand*finger.Axis,this.hand.rotation*thumbGrip)*actualHand);
    }
    // normalGrip 0 gives the open pose and 1 the full grip.
    finger.Joint.localRotation=Quaternion.Slerp(normalLocal,gripLocal,normalGrip);
   }
  }
  /// <summary>
  /// Places the elbow by the law of cosines: along is the distance from the shoulder along the
  /// shoulder-wrist line to the elbow's foot, outward its height off that line. With upper=lower=1
  /// and dist=1.2, along=1.44/2.4=0.6 and outward=sqrt(1-0.36)=0.8.
  /// </summary>
  static Vector3 Elbow(Vector3 shoulder,Vector3 wrist,Vector3 pole,float upper,float lower)
  {
   Vector3 delta=wrist-shoulder;float dist=Mathf.Max(.001f,delta.magnitude);Vector3 axis=delta/dist;
   // Out of reach, the upper length is stretched so the triangle still solves: upper=lower=1,
   // dist=2.5 gives upper=1.515, along about 1.509 and outward about 0.13.
   if(dist>upper+lower-.001f)upper=dist-lower+.015f;
   float along=(upper*upper-lower*lower+dist*dist)/(2*dist);float outward=Mathf.Sqrt(Mathf.Max(0,upper*upper-along*along));
   // The pole, flattened onto the plane across the shoulder-wrist axis, picks the bend side; a
   // pole on that axis normalizes to zero and adds no bend.
   Vector3 bend=Vector3.ProjectOnPlane(pole-shoulder,axis).normalized;return shoulder+axis*along+bend*outward;
  }
  sealed class Finger{public Transform Joint;public Quaternion HandRest,LocalRest;public Vector3 FlexAxis,Axis,RestDirection;public int Segment,Number;public bool Thumb;}
 }
}
