/*
 * Builds first-person arm geometry. AddSleeves lofts cloth, cuff and armor tubes for each arm
 * under a named root and records their meshes in the caller's list. UpdateSleeves finds those
 * roots by name and stretches each one from a fixed shoulder point to its hand bone. Prepare
 * separately cuts a skinned body mesh down to its hand triangles, using HandWeight to score each
 * vertex.
 */
using System.Collections.Generic;
using UnityEngine;
namespace SynthSurvivor {
 public static class SynthArmMesh {
  public static void AddSleeves(Transform model,List<Mesh>owned) {
   foreach(string s in new[]{".r",".l"}){
    Transform sleeve=SynthGeometry.Root(model,"SynthFpsSleeve"+s,Vector3.zero,Quaternion.identity);
    // Lofts run along the root's local up axis from 0 to about 1.02, so the y scale set in
    // UpdateSleeves sets the sleeve's length.
    SynthGeometry.Loft(sleeve,"SynthFpsSleeveCloth"+s,new[]{Vector3.zero,Vector3.up*.55f,Vector3.up},new[]{new Vector2(.062f,.058f),new Vector2(.056f,.052f),new Vector2(.043f,.04f)},10,SynthGeometry.Cloth,false);
    SynthGeometry.Loft(sleeve,"SynthFpsSleeveCuff"+s,new[]{Vector3.up*.88f,Vector3.up*1.02f},new[]{new Vector2(.052f,.049f),new Vector2(.049f,.046f)},10,SynthGeometry.Dark,false);
    SynthGeometry.Loft(sleeve,"SynthFpsArmor"+s,new[]{Vector3.up*.43f,Vector3.up*.59f,Vector3.up*.88f},new[]{new Vector2(.067f,.063f),new Vector2(.063f,.06f),new Vector2(.049f,.046f)},6,SynthAppearance.Armor,false);
    foreach(MeshFilter filter in sleeve.GetComponentsInChildren<MeshFilter>(true))owned.Add(filter.sharedMesh);
    foreach(Transform child in sleeve.GetComponentsInChildren<Transform>(true))child.gameObject.layer=31;
   }
  }
  public static void UpdateSleeves(Transform model,Transform view) {
   foreach(string s in new[]{".r",".l"}){
    Transform sleeve=model.Find("SynthFpsSleeve"+s),hand=SynthModel.Find(model,"hand"+s);
    if(!sleeve||!hand)continue;
    int side=s==".r"?1:-1;
    // The shoulder is fixed in view space. Dividing by lossyScale cancels the model's scale, so a
    // world shoulder-to-hand distance of 0.5 gives a sleeve about 0.5 long.
    Vector3 shoulder=view.TransformPoint(new Vector3(side*.42f,-.6f,.02f)),delta=hand.position-shoulder;Vector3 scale=model.lossyScale;
    sleeve.position=shoulder;sleeve.rotation=Quaternion.FromToRotation(Vector3.up,delta.normalized);
    sleeve.localScale=new Vector3(1/scale.x,delta.magnitude/scale.y,1/scale.z);
   }
  }
  public static bool Prepare(Renderer renderer) {
   SkinnedMeshRenderer skin=renderer as SkinnedMeshRenderer;
   if(!skin||!skin.sharedMesh)return false;
   if(!SynthModel.IsBodyMesh(renderer.name)&&renderer.name!="Bandit2ArmsMesh"&&renderer.name!="Bandit2BodyMesh"&&renderer.name!="Bandit2CoatMesh")return false;
   Mesh source=skin.sharedMesh,copy=Object.Instantiate(source);copy.name="SynthFirstPerson_"+renderer.name;
   BoneWeight[]weights=copy.boneWeights;bool[]near=new bool[weights.Length];int kept=0;
   // A vertex counts as hand when its weights on hand, finger and thumb bones sum above 0.65. A
   // triangle is kept only if all three corners count.
   for(int i=0;i<weights.Length;i++){BoneWeight w=weights[i];float handWeight=HandWeight(skin,w.boneIndex0,w.weight0)+HandWeight(skin,w.boneIndex1,w.weight1)+HandWeight(skin,w.boneIndex2,w.weight2)+HandWeight(skin,w.boneIndex3,w.weight3);near[i]=handWeight>.65f;}
   for(int sub=0;sub<copy.subMeshCount;sub++){int[]old=copy.GetTriangles(sub);List<int>keep=new List<int>();for(int i=0;i<old.Length;i+=3){if(near[old[i]]&&near[old[i+1]]&&near[old[i+2]]){keep.Add(old[i]);keep.Add(old[i+1]);keep.Add(old[i+2]);}}copy.SetTriangles(keep,sub);kept+=keep.Count;}
   // The renderer now draws the trimmed copy instead of the source mesh. The method returns false
   // when no hand triangles survived.
   skin.sharedMesh=copy;skin.updateWhenOffscreen=true;return kept>0;
  }
  static float HandWeight(SkinnedMeshRenderer skin,int index,float weight) {
   if(weight<=0||index<0||index>=skin.bones.Length||!skin.bones[index])return 0;
   string n=SynthModel.Logical(skin.bones[index].name);
   return n.StartsWith("hand.")||n.StartsWith("finger")||n.StartsWith("thumb")?weight:0;
  }
 }
}
