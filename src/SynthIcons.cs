/*
 * Loads skill icon sprites from PNG resources embedded in the assembly, decoding each into a
 * clamped, bilinear texture and caching one center-pivoted sprite per kind, so repeated calls
 * return the same Sprite. A missing or undecodable resource throws InvalidOperationException.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace SynthSurvivor
{
 public static class SynthIcons
 {
  static readonly Dictionary<int,Sprite>cache=new Dictionary<int,Sprite>();
  public static Sprite Make(int kind)
  {
   // Kind 5 shares kind 3's image and cache entry.
   if(kind==5)kind=3;
   Sprite cached;if(cache.TryGetValue(kind,out cached))return cached;
   string resource="Synth.Icons."+kind+".png";
   using(Stream stream=typeof(SynthIcons).Assembly.GetManifestResourceStream(resource)){
    if(stream==null)throw new System.InvalidOperationException("Missing Synth icon resource "+resource);
    using(MemoryStream bytes=new MemoryStream()){
     // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
     stream.CopyTo(bytes);Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
     if(!texture.LoadImage(bytes.ToArray(),false))throw new System.InvalidOperationException("Invalid Synth icon "+resource);
     texture.name="SynthArtwork"+kind;
     texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;
     cached=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f));
     cached.name="SynthSkill"+kind;cache.Add(kind,cached);return cached;
    }
   }
  }
 }
}
