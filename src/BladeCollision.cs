/*
 * Detects whether a blade's move between two frames hits a note's box, working in note-local
 * space. Sweep clips the two triangles of the quad swept by the blade's end points, with sweep
 * times 0 and 1 at their vertices, and keeps the hit nearest the local z axis. SweepPlanar falls
 * back to Segment traces of each end point.
 */
using System.Collections.Generic; using UnityEngine;
namespace HopSlash { public static class BladeCollision {
 public static bool SweepPlanar(Transform note,Vector3 oldA,Vector3 oldB,Vector3 newA,Vector3 newB,out Vector3 contact,out float time){Vector3 n;if(Sweep(note,oldA,oldB,newA,newB,0,out contact,out n,out time))return true;return Segment(note,oldA,newA,out contact,out time)||Segment(note,oldB,newB,out contact,out time);}
 /// <summary>
 /// Slab test that narrows [lo,hi] within 0..1, where an axis without movement must already lie
 /// inside its slab; for example px=(-1,0,0), d=(2,0,0) gives lo=0.2675, hi=0.7325 on x.
 /// </summary>
 static bool Segment(Transform note,Vector3 start,Vector3 end,out Vector3 contact,out float time){Vector3 px=note.InverseTransformPoint(start),d=note.InverseTransformPoint(end)-px,half=new Vector3(.445f+.02f,.445f+.02f,.375f+.015f);float lo=0,hi=1;for(int i=0;i<3;i++){if(Mathf.Abs(d[i])<.000001f){if(Mathf.Abs(px[i])>half[i]){contact=default;time=0;return false;}}else{float a=(-half[i]-px[i])/d[i],b=(half[i]-px[i])/d[i];lo=Mathf.Max(lo,Mathf.Min(a,b));hi=Mathf.Min(hi,Mathf.Max(a,b));if(lo>hi){contact=default;time=0;return false;}}}
  // Time is the closest approach to the local z axis, clamped into the hit range: in that example
  // 2/4=0.5, so contact is the segment midpoint.
  float planar=d.x*d.x+d.y*d.y;time=planar>.000000001f?Mathf.Clamp(-(px.x*d.x+px.y*d.y)/planar,lo,hi):(lo+hi)*.5f;contact=Vector3.Lerp(start,end,time);return true;}
 static readonly List<Vertex> scratchA=new List<Vertex>(12),scratchB=new List<Vertex>(12);
 struct Vertex{public Vector3 point;public float time;public Vertex(Vector3 p,float t){point=p;time=t;}}
 public static bool Sweep(Transform note,Vector3 oldA,Vector3 oldB,Vector3 newA,Vector3 newB,float noteTravel,out Vector3 contact,out Vector3 normal,out float time){oldA-=Vector3.forward*noteTravel;oldB-=Vector3.forward*noteTravel;Vector3 oa=note.InverseTransformPoint(oldA),ob=note.InverseTransformPoint(oldB),nb=note.InverseTransformPoint(newB),na=note.InverseTransformPoint(newA);
  bool first=Clip(oa,ob,nb,0,0,1,out var p0,out var t0),second=Clip(oa,nb,na,0,1,1,out var p1,out var t1);
  // Ties in distance from the axis go to the first triangle; a degenerate chosen triangle gives a
  // zero normal and returns false with contact and time already set.
  if(first||second){bool useFirst=first&&(!second||p0.x*p0.x+p0.y*p0.y<=p1.x*p1.x+p1.y*p1.y);contact=note.TransformPoint(useFirst?p0:p1);time=useFirst?t0:t1;var n=useFirst?Vector3.Cross(oldB-oldA,newB-oldA):Vector3.Cross(newB-oldA,newA-oldA);normal=n.normalized;return normal.sqrMagnitude>.5f;}normal=Vector3.zero;contact=Vector3.zero;time=0;return false;}
 static Vector3 CrossXY(Vector3 a,Vector3 b)=>new Vector3(0,0,a.x*b.y-a.y*b.x);
 static bool Clip(Vector3 a,Vector3 b,Vector3 c,float ta,float tb,float tc,out Vector3 contact,out float time){var inside=scratchA;var next=scratchB;inside.Clear();inside.Add(new Vertex(a,ta));inside.Add(new Vertex(b,tb));inside.Add(new Vertex(c,tc));Vector3 bound=new Vector3(.435f,.435f,.36f);
  // Sutherland–Hodgman clipping against the six box faces, even edges the negative face and odd
  // the positive; pd or qd at or above zero means inside, and a crossing edge adds the face point
  // at pd/(pd-qd) with its sweep time interpolated.
  for(int edge=0;edge<6;edge++){int axis=edge/2;float sign=edge%2==0?-1:1;if(inside.Count==0){contact=Vector3.zero;time=0;return false;}
   next.Clear();for(int i=0;i<inside.Count;i++){var p=inside[i];var q=inside[(i+1)%inside.Count];float pd=bound[axis]-p.point[axis]*sign,qd=bound[axis]-q.point[axis]*sign;if(pd>=0)next.Add(p);
    if(pd>=0!=qd>=0){float atClip=pd/(pd-qd);next.Add(new Vertex(Vector3.LerpUnclamped(p.point,q.point,atClip),Mathf.LerpUnclamped(p.time,q.time,atClip)));}}
   var swap=inside;inside=next;next=swap;
  }contact=Vector3.zero;time=0;if(inside.Count<3)return false;var root=inside[0];float best=float.PositiveInfinity;
  // Fan-triangulates the clipped polygon and solves ro = wp·pp + wq·qq by Cramer's rule; the first
  // triangle containing the axis gives the point where the axis pierces it.
  for(int i=1;i<inside.Count-1;i++){var p=inside[i];var q=inside[i+1];var pp=(Vector2)(p.point-root.point);var qq=(Vector2)(q.point-root.point);var ro=(Vector2)(-root.point);float denominator=pp.x*qq.y-pp.y*qq.x;if(Mathf.Abs(denominator)<.000000001f)continue;float wp=(ro.x*qq.y-ro.y*qq.x)/denominator,wq=(pp.x*ro.y-pp.y*ro.x)/denominator,wr=1-wp-wq;if(!(wr>=0&&wp>=0&&wq>=0))continue;contact=root.point*wr+p.point*wp+q.point*wq;time=root.time*wr+p.time*wp+q.time*wq;return true;}
  // Otherwise takes the edge point nearest the axis: p=(0.3,0.1), q=(0.3,-0.1) gives
  // u=0.02/0.04=0.5, point (0.3,0) and score 0.09.
  for(int i=0;i<inside.Count;i++){var p=inside[i];var q=inside[(i+1)%inside.Count];var d=(Vector2)(q.point-p.point);var origin=(Vector2)p.point;float u=d.sqrMagnitude>.000000001f?Mathf.Clamp01(-Vector2.Dot(origin,d)/d.sqrMagnitude):0;var candidate=Vector3.Lerp(p.point,q.point,u);float score=candidate.x*candidate.x+candidate.y*candidate.y;if(score<best){best=score;contact=candidate;time=Mathf.Lerp(p.time,q.time,u);}}
  return true;}
}}
