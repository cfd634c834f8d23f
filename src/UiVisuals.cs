/*
 * Unity UI graphics that build their own meshes: a pointer arrow, a glass panel quad, and frosted
 * cover art with a contrast gradient over it. LibraryArtwork creates its RawImage and an
 * ArtworkContrast child on first use. It requests cover art asynchronously, blurs it into a
 * RenderTexture, and publishes that texture and its UV crop as global shader properties for other
 * materials.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
public sealed class GameplayUiPointer : MaskableGraphic
{
 /// <summary>
 /// The arrow is a triangle fan from p[0] across the outline, drawn twice: first a dark copy scaled
 /// by 1.18 and shifted by (-1,1) as an outline, then the white arrow added after it.
 /// </summary>
 protected override void OnPopulateMesh(VertexHelper mesh){void Triangle(Vector2 a,Vector2 b,Vector2 c,Color tint){int i=mesh.currentVertCount;mesh.AddVert(a,tint,Vector2.zero);mesh.AddVert(b,tint,Vector2.zero);mesh.AddVert(c,tint,Vector2.zero);mesh.AddTriangle(i,i+1,i+2);}mesh.Clear();var p=new[]{new Vector2(0,0),new Vector2(0,-20),new Vector2(5,-15),new Vector2(10,-24),new Vector2(14,-22),new Vector2(9,-13),new Vector2(17,-13)};for(int pass=0;pass<2;pass++){Vector2 Shift(Vector2 point)=>pass==0?point*1.18f+new Vector2(-1,1):point;for(int i=1;i<p.Length-1;i++)Triangle(Shift(p[0]),Shift(p[i]),Shift(p[i+1]),pass==0?new Color(.02f,.04f,.06f,.95f):Color.white);}}
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class LeaderboardGlassGraphic : MaskableGraphic
{
 /// <summary>
 /// glass is static, so all instances share one material built once from the LeaderboardGlass
 /// shader, hidden and never saved with the scene.
 /// </summary>
 public float radius=7; static Material glass;
 protected override void OnEnable(){base.OnEnable();raycastTarget=false;if(!glass){var shader=Resources.Load<Shader>("LeaderboardGlass");if(shader)glass=new Material(shader){hideFlags=HideFlags.HideAndDontSave};}if(glass)material=glass;}
 /// <summary>
 /// One quad with 0..1 UVs. uv1 passes width, height and a radius capped at half the height, so a
 /// 10-high rect with radius 7 gets 5.
 /// </summary>
 protected override void OnPopulateMesh(VertexHelper vh){vh.Clear();var r=rectTransform.rect;var size=new Vector4(r.width,r.height,Mathf.Min(radius,r.height*.5f),0);void Vert(float x,float y,float u,float t){var v=UIVertex.simpleVert;v.position=new Vector3(x,y);v.color=color;v.uv0=new Vector2(u,t);v.uv1=size;vh.AddVert(v);}Vert(r.xMin,r.yMin,0,0);Vert(r.xMin,r.yMax,0,1);Vert(r.xMax,r.yMax,1,1);Vert(r.xMax,r.yMin,1,0);vh.AddTriangle(0,1,2);vh.AddTriangle(0,2,3);}
}

public sealed class LibraryArtwork : MonoBehaviour
{
 RawImage image;Graphic shade;RenderTexture blurred;Material filter;string path;
 public void Show(string next)
 {
  // Repeat calls with the same path do nothing once the image exists.
  if(path==next&&image)return;path=next;
  if(!image)
  {
   image=gameObject.AddComponent<RawImage>();image.raycastTarget=false;image.color=Color.white;
   var child=new GameObject("Artwork text contrast",typeof(RectTransform)).GetComponent<RectTransform>();child.SetParent(transform,false);child.anchorMin=Vector2.zero;child.anchorMax=Vector2.one;child.offsetMin=child.offsetMax=Vector2.zero;shade=child.gameObject.AddComponent<ArtworkContrast>();shade.raycastTarget=false;
  }
  // The old blur is freed and the image hidden before the request, so stale art never shows while
  // the new one loads.
  ReleaseArtwork();image.enabled=shade.enabled=false;
  // The answer is dropped if this component was destroyed or Show was called with another path in
  // the meantime.
  CoverArt.Request(next,source=>{if(!this||path!=next)return;Apply(source);});
 }
 void Apply(Texture2D source)
 {
  image.enabled=shade.enabled=source;
  if(!source){Shader.SetGlobalFloat("_LibraryArtworkActive",0);return;}
  // The blur target is 512 wide, with a height that follows the source aspect and is clamped to
  // 32..1024. A 1000×500 cover gives 256.
  if(!filter)filter=new Material(Resources.Load<Shader>("ArtworkBlur"));int w=512,h=Mathf.Max(32,Mathf.RoundToInt(512f*source.height/source.width));h=Mathf.Min(1024,h);blurred=new RenderTexture(w,h,0){name="Selected artwork frost"};blurred.Create();var active=RenderTexture.active;var temporary=RenderTexture.GetTemporary(w,h,0);
  // Two rounds of horizontal then vertical filtering ping-pong through the temporary texture and
  // end in blurred.
  Graphics.Blit(source,blurred);for(int pass=0;pass<2;pass++){filter.SetVector("_Axis",new Vector4(1.20f,0,0,0));Graphics.Blit(blurred,temporary,filter);filter.SetVector("_Axis",new Vector4(0,1.20f,0,0));Graphics.Blit(temporary,blurred,filter);}
  // Crops to fill the panel: with panel ratio 2 and a square source, aspect < target, giving (0,
  // .25, 1, .5), the middle half vertically.
  RenderTexture.active=active;RenderTexture.ReleaseTemporary(temporary);image.texture=blurred;var rect=((RectTransform)transform).rect;float target=rect.width/rect.height,aspect=(float)source.width/source.height;image.uvRect=aspect>target?new Rect((1-target/aspect)*.5f,0,target/aspect,1):new Rect(0,(1-aspect/target)*.5f,1,aspect/target);Publish();
 }
 void Publish()
 {
  if(!blurred||!image)return;var uv=image.uvRect;Shader.SetGlobalTexture("_LibraryArtwork",blurred);Shader.SetGlobalVector("_LibraryArtworkUV",new Vector4(uv.x,uv.y,uv.width,uv.height));Shader.SetGlobalFloat("_LibraryArtworkActive",1);
 }
 /// <summary>
 /// Re-enabling republishes the current blur; disabling only clears the active flag.
 /// </summary>
 void OnEnable(){Publish();}void OnDisable(){Shader.SetGlobalFloat("_LibraryArtworkActive",0);}
 /// <summary>
 /// RenderTexture.active is cleared first if it still points at the texture being destroyed.
 /// </summary>
 void ReleaseArtwork(){if(!blurred)return;if(RenderTexture.active==blurred)RenderTexture.active=null;blurred.Release();Destroy(blurred);blurred=null;}
 void OnDestroy(){ReleaseArtwork();if(filter)Destroy(filter);}
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class ArtworkContrast : MaskableGraphic
{
 float dim=-1;
 void Update()
 {
  // dim starts at -1, so the first Update always rebuilds; .45 is used when no app instance
  // exists.
  float next=HopSlashApp.Instance?HopSlashApp.Instance.Settings.backgroundDim:.45f;if(Mathf.Approximately(next,dim))return;dim=next;SetVerticesDirty();
 }
 protected override void OnPopulateMesh(VertexHelper vh)
 {
  // Alpha eases from .7 at the left edge to .13 at 62% of the width and then stays there. Each
  // unit of dim above .45 adds .8, so dim .7 adds .2; the result is clamped to 0..1.
  Color ShadeAt(float x)=>new Color(.008f,.015f,.025f,Mathf.Clamp01(Mathf.Lerp(.7f,.13f,Mathf.SmoothStep(0,1,x/.62f))+(Mathf.Max(0,dim)-.45f)*.8f));
  vh.Clear();var r=rectTransform.rect;const int steps=12;
  // Twelve strips, each coloured by ShadeAt at its two edges, approximate the curve linearly.
  for(int i=0;i<steps;i++)
  {
   float x0=i/(float)steps,x1=(i+1)/(float)steps;int at=vh.currentVertCount;float left=Mathf.Lerp(r.xMin,r.xMax,x0),right=Mathf.Lerp(r.xMin,r.xMax,x1);
   vh.AddVert(new Vector2(left,r.yMin),ShadeAt(x0),Vector2.zero);vh.AddVert(new Vector2(left,r.yMax),ShadeAt(x0),Vector2.zero);vh.AddVert(new Vector2(right,r.yMax),ShadeAt(x1),Vector2.zero);vh.AddVert(new Vector2(right,r.yMin),ShadeAt(x1),Vector2.zero);
   vh.AddTriangle(at,at+1,at+2);vh.AddTriangle(at,at+2,at+3);
  }
 }
}
}
