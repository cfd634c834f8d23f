/*
 * Loads image thumbnails for a scrolling list lazily, one at a time. Add registers rows with
 * hidden images; Update starts Decode for the first untried row near the viewport, and the loading
 * flag blocks another start until Decode clears it on every exit path. Thumbnails are downscaled
 * copies destroyed with the component.
 */
using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Threading.Tasks; using UnityEngine; using UnityEngine.UI;
namespace HopSlash {
public sealed class BrowserThumbnailGrid:MonoBehaviour{
 sealed class Item{public string path;public RawImage image;public Text placeholder;public float top,height;public bool attempted;}
 readonly List<Item> items=new List<Item>();const float Window=160f;
 readonly List<Texture2D> owned=new List<Texture2D>();
 RectTransform content;RectTransform viewport;
 bool loading;
 public int ReadyCount=>owned.Count;
 public void Initialize(RectTransform list){content=list;viewport=list.parent as RectTransform;}
 public void Add(string path,RawImage image,Text placeholder,float top,float height){items.Add(new Item{path=path,image=image,placeholder=placeholder,top=top,height=height});image.enabled=false;}
 /// <summary>
 /// A row qualifies if its span overlaps the visible range widened by Window above and below;
 /// attempted is set before decoding, so failed rows are never retried.
 /// </summary>
 void Update(){if(loading||!content||!viewport)return;float start=content.anchoredPosition.y,end=start+viewport.rect.height;foreach(var item in items){if(item.attempted||item.top+item.height<start-Window||item.top>end+Window)continue;item.attempted=true;loading=true;StartCoroutine(Decode(item));break;}}
 /// <summary>
 /// Files over 32,000,000 bytes, failed reads, undecodable images or sides over 8192 end without a
 /// thumbnail.
 /// </summary>
 IEnumerator Decode(Item item){var read=Task.Run(()=>{var file=new FileInfo(item.path);if(file.Length>32000000)return null;return File.ReadAllBytes(item.path);});while(!read.IsCompleted)yield return null;if(read.IsFaulted||read.Result==null){loading=false;yield break;}var one=new Texture2D(2,2,TextureFormat.RGBA32,false);if(!one.LoadImage(read.Result)||one.width>8192||one.height>8192){Destroy(one);loading=false;yield break;}
  // The longest side is scaled to at most 240, so 1920×1080 becomes 240×135; Apply with true drops
  // the CPU-side pixel copy.
  float scale=Mathf.Min(1,240f/Mathf.Max(one.width,one.height));int w=Mathf.Max(1,Mathf.RoundToInt(one.width*scale)),h=Mathf.Max(1,Mathf.RoundToInt(one.height*scale));var target=RenderTexture.GetTemporary(w,h,0,RenderTextureFormat.ARGB32);var previous=RenderTexture.active;Graphics.Blit(one,target);RenderTexture.active=target;var thumb=new Texture2D(w,h,TextureFormat.RGBA32,false){name="Browser thumbnail"};thumb.wrapMode=TextureWrapMode.Clamp;thumb.ReadPixels(new Rect(0,0,w,h),0,0);thumb.Apply(false,true);RenderTexture.active=previous;RenderTexture.ReleaseTemporary(target);Destroy(one);owned.Add(thumb);item.image.texture=thumb;item.image.enabled=true;if(item.placeholder)item.placeholder.enabled=false;item.image.GetComponent<AspectRatioFitter>().aspectRatio=(float)w/h;loading=false;}
 void OnDestroy(){foreach(var t in owned)if(t)Destroy(t);}
}}
