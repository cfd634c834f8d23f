/*
 * Adds right-button drag scrolling to a SmoothScrollRect. A right press inside the viewport that
 * is held longer than 0.23 seconds becomes active mode. In that mode the vertical offset from the
 * press point sets the scroll speed, and a capsule thumb shows the position. SuppressContext is
 * true while active and for 0.15 seconds after an active release. Initialize has to be called
 * before LateUpdate does anything.
 */
using UnityEngine;
using UnityEngine.UI;
namespace HopSlash
{
public sealed class LibraryAutoScroll:MonoBehaviour
{
SmoothScrollRect scroll;Canvas canvas;NeonSurface thumb;Vector2 origin;float heldAt,suppressUntil;bool holding,active;
public bool SuppressContext=>active||Time.unscaledTime<suppressUntil;
public void Initialize(SmoothScrollRect value,Canvas parent){scroll=value;canvas=parent;
var t=new GameObject("Auto scroll thumb",typeof(RectTransform)).GetComponent<RectTransform>();t.SetParent(transform,false);t.anchorMin=t.anchorMax=t.pivot=new Vector2(1,1);t.sizeDelta=new Vector2(5,50);thumb=t.gameObject.AddComponent<NeonSurface>();thumb.capsule=true;thumb.color=new Color(1,1,1,.52f);thumb.raycastTarget=false;thumb.enabled=false;}
void LateUpdate()
{
if(!scroll||UnityEngine.InputSystem.Mouse.current==null)return;var mouse=UnityEngine.InputSystem.Mouse.current;Vector2 position=mouse.position.ReadValue();
if(mouse.rightButton.wasPressedThisFrame&&RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport,position)&&!HopSlashApp.Instance.SettingsOpen){holding=true;heldAt=Time.unscaledTime;origin=position;}
// A short press that never became active leaves suppression off.
if(holding&&!mouse.rightButton.isPressed){if(active)suppressUntil=Time.unscaledTime+.15f;holding=active=false;}
if(holding&&Time.unscaledTime-heldAt>.23f){active=true;scroll.onUserScroll?.Invoke();scroll.StopMovement();}
thumb.enabled=active;if(!active)return;
// The first 8 scaled pixels are a dead zone, and speed grows with the square of the remaining
// distance. For example, a 58-pixel pull gives 50, and 50*50*0.16 is 400 units per second; speed
// is capped at 3600 either way.
float raw=(origin.y-position.y)/canvas.scaleFactor,distance=Mathf.Sign(raw)*Mathf.Max(0,Mathf.Abs(raw)-8),velocity=Mathf.Clamp(distance*Mathf.Abs(distance)*.16f,-3600,3600);
float viewport=scroll.viewport.rect.height,max=Mathf.Max(0,scroll.content.rect.height-viewport),y=Mathf.Clamp(scroll.content.anchoredPosition.y+velocity*Time.unscaledDeltaTime,0,max);
scroll.content.anchoredPosition=new Vector2(0,y);
// Thumb height is the viewport's share of the content, with a minimum of 26. For example, a 400
// viewport over 1600 of content gives 400*400/1600, which is 100.
float height=Mathf.Clamp(viewport*viewport/Mathf.Max(viewport,scroll.content.rect.height),26,viewport);thumb.rectTransform.sizeDelta=new Vector2(5,height);thumb.rectTransform.anchoredPosition=new Vector2(-8,-(viewport-height)*(max>0?y/max:0));thumb.transform.SetAsLastSibling();}
void OnApplicationFocus(bool focus){if(!focus){holding=active=false;if(thumb)thumb.enabled=false;}}
}
}
