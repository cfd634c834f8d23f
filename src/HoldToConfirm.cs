/*
 * Turns a sustained press on a Button into a single confirmation. Pointer events start or cancel
 * the hold, and Update advances Progress in unscaled time, invoking confirmed once it reaches 1.
 * LateUpdate then widens a masked red overlay to match Progress. The optional ready predicate is
 * polled each frame and controls both the Button's interactable state and any hold in progress.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
// A minimum hold is needed before the action is confirmed.
// The button styles DELETE as one continuous inverted progress bar.
public sealed class HoldToConfirm:MonoBehaviour,IPointerDownHandler,IPointerUpHandler,IPointerExitHandler
 {
 /// <summary>
 /// At a Duration of 1.15 seconds, one 60 Hz frame adds about 0.0145 to Progress.
 /// </summary>
 public Action confirmed;public Func<bool> ready;public float Duration=1.15f;
 /// <summary>
 /// done latches after confirmation, so a pointer that stays down cannot fire confirmed again until
 /// the next press resets it.
 /// </summary>
 bool held,done;public float Progress{get;private set;}
 RectTransform progressClip;NeonSurface surface;Text caption;

 void Start()
  {
  var rt=(RectTransform)transform;surface=GetComponent<NeonSurface>();caption=GetComponentInChildren<Text>();
  // The RectMask2D clips the full-size red copy, so widening only this clip reveals the fill from
  // left to right.
  progressClip=new GameObject("Hold progress",typeof(RectTransform),typeof(RectMask2D)).GetComponent<RectTransform>();
  progressClip.SetParent(rt,false);progressClip.anchorMin=progressClip.anchorMax=progressClip.pivot=new Vector2(0,1);
  progressClip.anchoredPosition=Vector2.zero;progressClip.sizeDelta=new Vector2(0,rt.rect.height);
  var red=new GameObject("Red confirmation fill",typeof(RectTransform)).GetComponent<RectTransform>();
  red.SetParent(progressClip,false);red.anchorMin=red.anchorMax=red.pivot=new Vector2(0,1);red.sizeDelta=rt.rect.size;
  var fill=red.gameObject.AddComponent<NeonSurface>();fill.color=new Color(1,.075f,.16f);
  fill.accent=fill.color.linear;fill.emphasis=1;fill.noGlow=true;fill.raycastTarget=false;
  // The caption copy inside the red fill is dark, so the covered part of the label reads
  // dark-on-red.
  var label=Instantiate(caption,red);label.name="Inverted DELETE";label.color=new Color(.025f,.035f,.055f);label.raycastTarget=false;
  progressClip.gameObject.SetActive(false);
 }
 public void OnPointerDown(PointerEventData e)
  {
  // Only a left press on an interactable button starts a hold, and it clears done for a fresh
  // confirmation.
  if(e.button==PointerEventData.InputButton.Left&&GetComponent<Button>().IsInteractable())
   {held=true;done=false;Progress=0;}
  }
 public void OnPointerUp(PointerEventData e){held=false;Progress=0;}
 public void OnPointerExit(PointerEventData e){held=false;Progress=0;}
 void OnApplicationFocus(bool focus){if(!focus){held=false;Progress=0;}}
 void Update()
  {
  if(ready!=null)
   {
   bool ok=ready();GetComponent<Button>().interactable=ok;
   // Not being ready cancels any hold in progress as well as disabling the button.
   if(!ok){held=false;Progress=0;}
   }
  if(!held||done)return;
  Progress=Mathf.Clamp01(Progress+Time.unscaledDeltaTime/Duration);
  if(Progress<1f)return;
  // done stays true until the next OnPointerDown.
  done=true;held=false;confirmed?.Invoke();
  }
 void LateUpdate()
  {
  if(!surface)return;
  surface.emphasis=surface.press=0;surface.hover=1;surface.SetVerticesDirty();
  caption.color=new Color(1,.075f,.16f);
  progressClip.gameObject.SetActive(Progress>0);
  // Example: on a button 200 units wide, a Progress of 0.5 makes the clip 100 wide.
  progressClip.sizeDelta=new Vector2(((RectTransform)transform).rect.width*Progress,((RectTransform)transform).rect.height);
  }
 }
}
