// Stand-in for Unity's math types (not the real engine): RectTransform (anchor/pivot layout on top of
// Transform) and RectTransformUtility (screen <-> rectangle conversions).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // A RectTransform keeps anchoredPosition as its own state; the Transform's localPosition (x, y) is placed
    // from it whenever the anchors, pivot, size or the parent's rectangle change. Without a RectTransform
    // parent the reference rectangle is empty at the origin, so a root's rect is just its sizeDelta: the
    // root Canvas drives its size by setting sizeDelta (and localPosition) as the screen changes.
    public sealed class RectTransform : Transform
    {
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchoredPosition = Vector2.zero;
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        Rect m_LastRect;

        internal RectTransform() { m_LastRect = rect; }

        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Apply(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Apply(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Apply(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Apply(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Apply(); } }

        // Edges of the rectangle relative to the lower-left / upper-right anchor.
        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
                Apply();
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
                Apply();
            }
        }

        // The rectangle in this transform's local space, its origin at the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect().size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                return new Rect(-Vector2.Scale(m_Pivot, size), size);
            }
        }

        Rect ParentRect() => m_Parent is RectTransform p ? p.rect : default;

        // The point inside the anchor rectangle, in the parent's space, that anchoredPosition is measured from.
        Vector2 AnchorReference()
        {
            Rect parent = ParentRect();
            return parent.min + Vector2.Scale(parent.size, m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot));
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            Matrix4x4 toWorld = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = toWorld.MultiplyPoint3x4(fourCornersArray[i]);
        }

        // localPosition was set directly (or the parent changed): anchoredPosition follows it.
        internal override void OnTransformChanged()
        {
            Vector2 reference = AnchorReference();
            m_AnchoredPosition = new Vector2(m_LocalPosition.x - reference.x, m_LocalPosition.y - reference.y);
            Apply();
        }

        // Places the pivot from anchoredPosition, and when the rectangle changed, re-places the children and
        // tells this object's behaviours that its size changed.
        void Apply()
        {
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            m_LocalPosition = new Vector3(p.x, p.y, m_LocalPosition.z);
            Rect r = rect;
            if (r == m_LastRect) return;
            bool resized = r.size != m_LastRect.size;
            m_LastRect = r;
            foreach (Transform child in m_Children)
                if (child is RectTransform rt) rt.Apply();
            if (resized) SendDimensionsChange();
        }

        static readonly Dictionary<Type, MethodInfo> s_DimensionHandlers = new Dictionary<Type, MethodInfo>();

        void SendDimensionsChange()
        {
            if (m_GameObject is null || !m_GameObject.activeInHierarchy) return;
            foreach (Component c in m_GameObject.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || !mb.isActiveAndEnabled) continue;
                Type type = c.GetType();
                if (!s_DimensionHandlers.TryGetValue(type, out MethodInfo handler))
                    s_DimensionHandlers[type] = handler = type.GetMethod("OnRectTransformDimensionsChange",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                handler?.Invoke(c, null);
            }
        }
    }

    public static class RectTransformUtility
    {
        // The ray through a screen point; without a camera (screen-space overlay) it runs straight into the screen.
        static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam == null) return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
            Vector3 near = cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, cam.nearClipPlane));
            Vector3 further = cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, cam.nearClipPlane + 1f));
            return new Ray(near, further - near);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        // Box around the RectTransforms of child and its descendants, in root's local space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            RectTransform[] rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            var corners = new Vector3[4];
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            foreach (RectTransform rt in rects)
            {
                rt.GetWorldCorners(corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = toRoot.MultiplyPoint3x4(corners[i]);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            var bounds = new Bounds(min, Vector3.zero);
            bounds.Encapsulate(max);
            return bounds;
        }
    }
}
