// Stand-in for Unity's uGUI graphics (not the real engine): Graphic and its mesh rebuild, MaskableGraphic with
// RectMask2D clipping and culling, Image, RawImage, VertexHelper, mesh effects, AspectRatioFitter, GraphicRaycaster.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface IMeshModifier
    {
        void ModifyMesh(VertexHelper verts);
    }

    // A Graphic marks itself dirty when what it draws changes; before the frame is drawn (Canvas.ForceUpdateCanvases)
    // every dirty, active and unculled graphic fills a VertexHelper in OnPopulateMesh, lets the IMeshModifiers on its
    // object change it, and hands the result to its CanvasRenderer.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;
        static readonly List<Graphic> s_RebuildQueue = new List<Graphic>();
        static readonly HashSet<Graphic> s_Queued = new HashSet<Graphic>();
        static bool s_Rebuilding;
        static readonly VertexHelper s_VertexHelper = new VertexHelper();
        static Mesh s_WorkerMesh;

        protected Material m_Material;
        Color m_Color = Color.white;
        bool m_RaycastTarget = true;
        CanvasRenderer m_CanvasRenderer;
        bool m_VertsDirty;
        bool m_MaterialDirty;
        UnityAction m_OnDirtyVertsCallback;

        public static Material defaultGraphicMaterial => s_DefaultUI ? s_DefaultUI : s_DefaultUI = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        public virtual Color color
        {
            get => m_Color;
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material ? m_Material : defaultMaterial;
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }

        public virtual Material materialForRendering => material;

        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public RectTransform rectTransform => transform as RectTransform;

        // The nearest enabled Canvas at or above this object.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (!m_CanvasRenderer)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (!m_CanvasRenderer) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        // Draw order within the canvas; -1 while not drawn.
        public int depth => canvasRenderer.absoluteDepth;

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_VertsDirty = true;
            QueueRebuild(this);
            m_OnDirtyVertsCallback?.Invoke();
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_MaterialDirty = true;
            QueueRebuild(this);
        }

        public void RegisterDirtyVerticesCallback(UnityAction action) => m_OnDirtyVertsCallback += action;
        public void UnregisterDirtyVerticesCallback(UnityAction action) => m_OnDirtyVertsCallback -= action;

        static void QueueRebuild(Graphic graphic)
        {
            if (s_Rebuilding)
            {
                Debug.LogError("Trying to add " + graphic.name + " for graphic rebuild while we are already inside a graphic rebuild loop. This is not supported.");
                return;
            }
            if (s_Queued.Add(graphic)) s_RebuildQueue.Add(graphic);
        }

        /// <summary>
        /// This stub rebuilds graphics only. Unity's CanvasUpdateRegistry runs the layout rebuild
        /// stages before clipping and the graphic rebuilds.
        /// </summary>
        internal static void RebuildDirty()
        {
            if (s_RebuildQueue.Count == 0) return;
            Graphic[] queue = s_RebuildQueue.ToArray();
            s_RebuildQueue.Clear();
            s_Queued.Clear();
            s_Rebuilding = true;
            try
            {
                foreach (Graphic graphic in queue)
                {
                    if (!graphic) continue;
                    try { graphic.Rebuild(); }
                    catch (Exception e) { Debug.LogException(e, graphic); }
                }
            }
            finally { s_Rebuilding = false; }
        }

        // A culled graphic keeps its dirty flags; it rebuilds when a mask shows it again.
        public virtual void Rebuild()
        {
            if (!canvasRenderer || canvasRenderer.cull) return;
            if (m_VertsDirty) { UpdateGeometry(); m_VertsDirty = false; }
            if (m_MaterialDirty) { UpdateMaterial(); m_MaterialDirty = false; }
        }

        protected virtual void UpdateMaterial()
        {
            if (!IsActive()) return;
            canvasRenderer.SetMaterial(materialForRendering, mainTexture);
        }

        protected virtual void UpdateGeometry()
        {
            VertexHelper vh = s_VertexHelper;
            Rect r = rectTransform ? rectTransform.rect : default;
            // With no RectTransform, the default rect passes this check and OnPopulateMesh still
            // runs; Unity's Graphic clears the helper instead.
            if (r.width >= 0 && r.height >= 0) OnPopulateMesh(vh);
            else vh.Clear();
            foreach (Component component in GetComponents<Component>())
                if (component is IMeshModifier modifier) modifier.ModifyMesh(vh);
            if (s_WorkerMesh == null) s_WorkerMesh = new Mesh { name = "Shared UI Mesh" };
            vh.FillMesh(s_WorkerMesh);
            canvasRenderer.SetMesh(s_WorkerMesh);
        }

        // A quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 color32 = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// This stub always returns the unsnapped rect. Unity returns a pixel-snapped rect when the
        /// canvas is screen-space with pixelPerfect on.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform ? rectTransform.rect : default;

        /// <summary>
        /// The point comes back unchanged here; Unity snaps it to the pixel grid under the same
        /// pixelPerfect condition.
        /// </summary>
        public Vector2 PixelAdjustPoint(Vector2 point) => point;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            if (s_Queued.Remove(this)) s_RebuildQueue.Remove(this);
            if (m_CanvasRenderer) m_CanvasRenderer.Clear();
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            if (!gameObject.activeInHierarchy) return;
            SetVerticesDirty();
        }

        internal void OnCullingChanged()
        {
            if (!canvasRenderer.cull && (m_VertsDirty || m_MaterialDirty) && IsActive()) QueueRebuild(this);
        }

        // True when no filter on the way up (canvas groups, masks) rejects the point.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            // This walk always goes up to the scene root. Unity's Graphic.Raycast stops after a
            // level that holds a Canvas with overrideSorting, and this stub's Canvas has no such
            // property.
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component component in t.GetComponents<Component>())
                {
                    if (!(component is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (component is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups)
                        {
                            ignoreParentGroups = group.ignoreParentGroups;
                            valid = filter.IsRaycastLocationValid(sp, eventCamera);
                        }
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
            }
            return true;
        }

        // The tint is applied at once (the stand-in draws nothing to fade).
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!canvasRenderer) return;
            if (!useAlpha) targetColor.a = canvasRenderer.GetColor().a;
            canvasRenderer.SetColor(targetColor);
        }
    }

    // A graphic that RectMask2D parents clip: SetClipRect receives the mask's rect in root-canvas space, and Cull hides
    // the graphic once its own rect no longer overlaps it.
    public abstract class MaskableGraphic : Graphic
    {
        static readonly List<MaskableGraphic> s_Active = new List<MaskableGraphic>();

        RectMask2D m_ParentMask;
        bool m_HasClip;
        Rect m_LastClipRect;
        bool m_LastClipValid;


        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Active.Contains(this)) s_Active.Add(this);
        }

        protected override void OnDisable()
        {
            s_Active.Remove(this);
            if (m_ParentMask) { SetClipRect(new Rect(), false); UpdateCull(false); }
            m_ParentMask = null;
            m_HasClip = false;
            base.OnDisable();
        }

        public virtual void Cull(Rect clipRect, bool validRect)
        {
            bool cull = !validRect || !clipRect.Overlaps(rootCanvasRect);
            UpdateCull(cull);
        }

        void UpdateCull(bool cull)
        {
            if (canvasRenderer.cull == cull) return;
            canvasRenderer.cull = cull;
            OnCullingChanged();
        }

        public virtual void SetClipRect(Rect clipRect, bool validRect)
        {
            if (validRect) canvasRenderer.EnableRectClipping(clipRect);
            else canvasRenderer.DisableRectClipping();
        }

        // The rect's bounding box in the root canvas's space.
        internal Rect rootCanvasRect
        {
            get
            {
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                Canvas c = canvas;
                if (c)
                {
                    Matrix4x4 toCanvas = c.rootCanvas.transform.worldToLocalMatrix;
                    for (int i = 0; i < 4; i++) corners[i] = toCanvas.MultiplyPoint(corners[i]);
                }
                Vector2 min = corners[0], max = corners[0];
                for (int i = 1; i < 4; i++) { min = Vector2.Min(corners[i], min); max = Vector2.Max(corners[i], max); }
                return new Rect(min, max - min);
            }
        }

        // Per frame: each active graphic finds its nearest mask; a new clip rect goes to SetClipRect, and Cull runs.
        internal static void ApplyClipping(Dictionary<RectMask2D, (Rect rect, bool valid)> clipRects)
        {
            foreach (MaskableGraphic graphic in s_Active.ToArray())
            {
                if (!graphic || !graphic.IsActive()) continue;
                RectMask2D mask = RectMask2D.FindFor(graphic.transform);
                if (graphic.m_ParentMask && graphic.m_ParentMask != mask)
                {
                    graphic.SetClipRect(new Rect(), false);
                    graphic.UpdateCull(false);
                    graphic.m_HasClip = false;
                }
                graphic.m_ParentMask = mask;
                if (!mask) continue;
                if (!clipRects.TryGetValue(mask, out var clip)) clipRects[mask] = clip = mask.ComputeClipRect();
                if (!graphic.m_HasClip || graphic.m_LastClipRect != clip.rect || graphic.m_LastClipValid != clip.valid)
                {
                    graphic.m_HasClip = true;
                    graphic.m_LastClipRect = clip.rect;
                    graphic.m_LastClipValid = clip.valid;
                    graphic.SetClipRect(clip.rect, clip.valid);
                }
                graphic.Cull(clip.rect, clip.valid);
            }
        }
    }

    /// <summary>
    /// This stub's Image has no sprite, so its texture comes only from the material and its mesh is
    /// Graphic's plain quad. Unity's Image takes its sprite's texture and builds simple, sliced,
    /// tiled or filled meshes from it.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public override Texture mainTexture
        {
            get
            {
                Material m = material;
                return m && m.mainTexture ? m.mainTexture : Texture2D.whiteTexture;
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture m_Texture;
        Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_Texture;
            set { if (m_Texture == value) return; m_Texture = value; SetVerticesDirty(); SetMaterialDirty(); }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set { if (m_UVRect == value) return; m_UVRect = value; SetVerticesDirty(); }
        }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture) return m_Texture;
                Material m = material;
                return m && m.mainTexture ? m.mainTexture : Texture2D.whiteTexture;
            }
        }

        // A quad over the rect whose UVs span uvRect; nothing without a texture.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!mainTexture) return;
            Rect r = GetPixelAdjustedRect();
            Color32 color32 = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color32, new Vector2(m_UVRect.xMin, m_UVRect.yMin));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color32, new Vector2(m_UVRect.xMin, m_UVRect.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color32, new Vector2(m_UVRect.xMax, m_UVRect.yMax));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color32, new Vector2(m_UVRect.xMax, m_UVRect.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    // Clips the MaskableGraphics below it to its rect (less padding: x left, y bottom, z right, w top), intersected
    // with the masks above it.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => transform as RectTransform;

        // The nearest active mask above (not on) the object, stopping at a canvas that sorts on its own.
        internal static RectMask2D FindFor(Transform target)
        {
            for (Transform t = target; t != null; t = t.parent)
            {
                if (t != target)
                {
                    RectMask2D mask = t.GetComponent<RectMask2D>();
                    if (mask && mask.IsActive()) return mask;
                }
            }
            return null;
        }

        // The padded rect in root-canvas space.
        public Rect canvasRect
        {
            get
            {
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                Canvas c = GetComponentInParent<Canvas>();
                if (c)
                {
                    Matrix4x4 toCanvas = c.rootCanvas.transform.worldToLocalMatrix;
                    for (int i = 0; i < 4; i++) corners[i] = toCanvas.MultiplyPoint(corners[i]);
                }
                Vector2 min = corners[0], max = corners[0];
                for (int i = 1; i < 4; i++) { min = Vector2.Min(corners[i], min); max = Vector2.Max(corners[i], max); }
                return new Rect(min, max - min);
            }
        }

        // This mask's padded rect intersected with every active mask above it; invalid when nothing is left.
        internal (Rect rect, bool valid) ComputeClipRect()
        {
            bool any = false;
            float xMin = 0, yMin = 0, xMax = 0, yMax = 0;
            for (Transform t = transform; t != null; t = t.parent)
            {
                RectMask2D mask = t.GetComponent<RectMask2D>();
                if (mask && mask.IsActive())
                {
                    Rect r = mask.canvasRect;
                    Vector4 p = mask.padding;
                    float x0 = r.xMin + p.x, y0 = r.yMin + p.y, x1 = r.xMax - p.z, y1 = r.yMax - p.w;
                    if (!any) { xMin = x0; yMin = y0; xMax = x1; yMax = y1; any = true; }
                    else { xMin = Mathf.Max(xMin, x0); yMin = Mathf.Max(yMin, y0); xMax = Mathf.Min(xMax, x1); yMax = Mathf.Min(yMax, y1); }
                }
            }
            if (!any || xMax - xMin <= 0 || yMax - yMin <= 0) return (new Rect(), false);
            return (new Rect(xMin, yMin, xMax - xMin, yMax - yMin), true);
        }

        internal static void PerformClipping() => MaskableGraphic.ApplyClipping(new Dictionary<RectMask2D, (Rect, bool)>());

        // Only points inside the padded rect reach what the mask clips.
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out Vector2 local)) return false;
            Rect r = rectTransform.rect;
            Vector4 p = padding;
            return local.x >= r.xMin + p.x && local.x <= r.xMax - p.z && local.y >= r.yMin + p.y && local.y <= r.yMax - p.w;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas m_Canvas;

        Canvas canvas => m_Canvas ? m_Canvas : m_Canvas = GetComponent<Canvas>();

        /// <summary>
        /// Always null in this stub, so every canvas is raycast as a screen-space overlay. Unity
        /// returns the canvas's world camera, or the main camera, for camera-space and world-space
        /// canvases.
        /// </summary>
        public override Camera eventCamera => null;

        /// <summary>
        /// renderOrderPriority is not overridden here, so it stays int.MinValue; Unity's
        /// GraphicRaycaster returns the root canvas's renderOrder for overlay canvases.
        /// </summary>
        public override int sortOrderPriority => canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        // Graphics of this canvas in draw order (hierarchy order, active and enabled ones), numbering their depth.
        List<Graphic> DrawOrder()
        {
            var order = new List<Graphic>();
            void Visit(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                if (t != transform)
                {
                    Canvas nested = t.GetComponent<Canvas>();
                    if (nested && nested.isActiveAndEnabled && nested.GetComponent<GraphicRaycaster>()) return;
                }
                foreach (Graphic g in t.GetComponents<Graphic>())
                {
                    if (!g.isActiveAndEnabled || g.canvasRenderer.cull) { g.canvasRenderer.absoluteDepth = -1; continue; }
                    // In this stub absoluteDepth, and so Graphic.depth, is set only here, when a
                    // GraphicRaycaster raycasts. In Unity the engine sets it when the canvas is
                    // drawn, and scripts can only read it.
                    g.canvasRenderer.absoluteDepth = order.Count;
                    order.Add(g);
                }
                for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i));
            }
            Visit(transform);
            return order;
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (!canvas) return;
            // Screen space only (eventCamera is null): points off the screen hit nothing, and reversed graphics are skipped.
            Vector2 position = eventData.position;
            if (position.x < 0 || position.y < 0 || position.x > Screen.width || position.y > Screen.height) return;
            var hits = new List<Graphic>();
            foreach (Graphic graphic in DrawOrder())
            {
                if (!graphic.raycastTarget || graphic.depth == -1) continue;
                if (!ContainsPoint(graphic, position)) continue;
                if (graphic.Raycast(position, null)) hits.Add(graphic);
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (Graphic graphic in hits)
            {
                Transform t = graphic.transform;
                // Reversed graphics are always skipped here; Unity skips them only while the
                // raycaster's ignoreReversedGraphics is set, which it is by default.
                if (Vector3.Dot(Vector3.forward, t.rotation * Vector3.forward) <= 0) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    distance = 0,
                    screenPosition = position,
                    index = resultAppendList.Count,
                    depth = graphic.depth,
                    sortingOrder = canvas.sortingOrder,
                });
            }
        }

        static bool ContainsPoint(Graphic graphic, Vector2 screenPoint)
        {
            RectTransform rt = graphic.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPoint, null, out Vector2 local)) return false;
            Rect r = rt.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }

    // Mesh effects change the vertices a Graphic on the same object built; enabling or disabling one rebuilds it.
    [RequireComponent(typeof(RectTransform))]
    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        Graphic m_Graphic;

        protected Graphic graphic => m_Graphic ? m_Graphic : m_Graphic = GetComponent<Graphic>();

        protected override void OnEnable()
        {
            base.OnEnable();
            if (graphic) graphic.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            if (graphic) graphic.SetVerticesDirty();
            base.OnDisable();
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    // Draws a copy of the mesh behind it, offset by effectDistance in effectColor.
    public class Shadow : BaseMeshEffect
    {
        Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor
        {
            get => m_EffectColor;
            set { m_EffectColor = value; if (graphic) graphic.SetVerticesDirty(); }
        }

        public Vector2 effectDistance
        {
            get => m_EffectDistance;
            // This stub stores the value as given. Unity's setter clamps each component to plus or
            // minus 600 and does nothing when the value is unchanged.
            set { m_EffectDistance = value; if (graphic) graphic.SetVerticesDirty(); }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            ApplyShadow(verts, m_EffectColor, 0, verts.Count, m_EffectDistance.x, m_EffectDistance.y);
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }

        // Vertices [start, end) become the offset, recoloured copy; the originals are appended after them.
        protected void ApplyShadow(List<UIVertex> verts, Color32 color, int start, int end, float x, float y)
        {
            for (int i = start; i < end; i++)
            {
                UIVertex v = verts[i];
                verts.Add(v);
                v.position = new Vector3(v.position.x + x, v.position.y + y, v.position.z);
                Color32 shadow = color;
                // The shadow alpha is always scaled by the source vertex's alpha here; Unity does
                // this only while useGraphicAlpha is set, which it is by default. For example,
                // shadow alpha 128 with vertex alpha 255 stays 128, and with vertex alpha 0 it
                // becomes 0.
                shadow.a = (byte)(shadow.a * verts[i].color.a / 255);
                v.color = shadow;
                verts[i] = v;
            }
        }
    }

    // Four shadows, one towards each diagonal, around the original.
    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var verts = new List<UIVertex>();
            vh.GetUIVertexStream(verts);
            Vector2 d = effectDistance;
            int start = 0;
            foreach (Vector2 offset in new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d })
            {
                int end = verts.Count;
                ApplyShadow(verts, effectColor, start, end, offset.x, offset.y);
                start = end;
            }
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }
    }

    // Sizes its RectTransform to keep aspectRatio (width / height) inside (FitInParent) or around (EnvelopeParent) its parent.
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        AspectMode m_AspectMode = AspectMode.None;
        float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set { if (m_AspectMode == value) return; m_AspectMode = value; UpdateRect(); } }
        public float aspectRatio { get => m_AspectRatio; set { if (m_AspectRatio == value) return; m_AspectRatio = value; UpdateRect(); } }

        RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable() { base.OnEnable(); UpdateRect(); }
        protected override void OnRectTransformDimensionsChange() => UpdateRect();

        Vector2 ParentSize() => transform.parent is RectTransform parent ? parent.rect.size : Vector2.zero;

        float SizeDeltaFor(float size, int axis)
        {
            Vector3 parent = ParentSize(), min = rectTransform.anchorMin, max = rectTransform.anchorMax;
            return size - parent[axis] * (max[axis] - min[axis]);
        }

        void UpdateRect()
        {
            if (!IsActive() || !rectTransform) return;
            RectTransform rt = rectTransform;
            // In this stub only the two parent modes change the rect. In Unity,
            // WidthControlsHeight sets the height to rect.width / aspectRatio, and
            // HeightControlsWidth sets the width to rect.height × aspectRatio.
            if (m_AspectMode != AspectMode.FitInParent && m_AspectMode != AspectMode.EnvelopeParent) return;
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.one) rt.anchorMax = Vector2.one;
            if (rt.anchoredPosition != Vector2.zero) rt.anchoredPosition = Vector2.zero;
            Vector2 parentSize = ParentSize();
            Vector2 sizeDelta = Vector2.zero;
            if ((parentSize.y * m_AspectRatio < parentSize.x) ^ (m_AspectMode == AspectMode.FitInParent))
                sizeDelta.y = SizeDeltaFor(parentSize.x / m_AspectRatio, 1);
            else
                sizeDelta.x = SizeDeltaFor(parentSize.y * m_AspectRatio, 0);
            if (rt.sizeDelta != sizeDelta) rt.sizeDelta = sizeDelta;
        }
    }

    // Collects vertices and triangles while a Graphic builds its mesh.
    public class VertexHelper : IDisposable
    {
        readonly List<Vector3> m_Positions = new List<Vector3>();
        readonly List<Color32> m_Colors = new List<Color32>();
        readonly List<Vector4> m_Uv0S = new List<Vector4>();
        readonly List<Vector4> m_Uv1S = new List<Vector4>();
        readonly List<Vector4> m_Uv2S = new List<Vector4>();
        readonly List<Vector4> m_Uv3S = new List<Vector4>();
        readonly List<Vector3> m_Normals = new List<Vector3>();
        readonly List<Vector4> m_Tangents = new List<Vector4>();
        readonly List<int> m_Indices = new List<int>();

        static readonly Vector4 s_DefaultTangent = new Vector4(1f, 0f, 0f, -1f);
        static readonly Vector3 s_DefaultNormal = Vector3.back;

        public VertexHelper() { }

        public int currentVertCount => m_Positions.Count;

        public void Clear()
        {
            m_Positions.Clear(); m_Colors.Clear();
            m_Uv0S.Clear(); m_Uv1S.Clear(); m_Uv2S.Clear(); m_Uv3S.Clear();
            m_Normals.Clear(); m_Tangents.Clear(); m_Indices.Clear();
        }

        public void Dispose() => Clear();

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex.position = m_Positions[i];
            vertex.color = m_Colors[i];
            vertex.uv0 = m_Uv0S[i];
            vertex.uv1 = m_Uv1S[i];
            vertex.uv2 = m_Uv2S[i];
            vertex.uv3 = m_Uv3S[i];
            vertex.normal = m_Normals[i];
            vertex.tangent = m_Tangents[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            m_Positions[i] = vertex.position;
            m_Colors[i] = vertex.color;
            m_Uv0S[i] = vertex.uv0;
            m_Uv1S[i] = vertex.uv1;
            m_Uv2S[i] = vertex.uv2;
            m_Uv3S[i] = vertex.uv3;
            m_Normals[i] = vertex.normal;
            m_Tangents[i] = vertex.tangent;
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent)
        {
            m_Positions.Add(position);
            m_Colors.Add(color);
            m_Uv0S.Add(uv0);
            m_Uv1S.Add(uv1);
            m_Uv2S.Add(uv2);
            m_Uv3S.Add(uv3);
            m_Normals.Add(normal);
            m_Tangents.Add(tangent);
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) =>
            AddVert(position, color, uv0, uv1, Vector4.zero, Vector4.zero, normal, tangent);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            AddVert(position, color, uv0, Vector4.zero, s_DefaultNormal, s_DefaultTangent);

        public void AddVert(UIVertex v) => AddVert(v.position, v.color, v.uv0, v.uv1, v.uv2, v.uv3, v.normal, v.tangent);

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = currentVertCount;
            for (int i = 0; i < 4; i++) AddVert(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }

        // Three vertices per triangle.
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = currentVertCount;
            foreach (UIVertex v in verts) AddVert(v);
            for (int i = 0; i + 2 < verts.Count; i += 3) AddTriangle(start + i, start + i + 1, start + i + 2);
        }

        // The triangles unrolled: three vertices each, in index order.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            if (stream == null) return;
            stream.Clear();
            var v = new UIVertex();
            foreach (int index in m_Indices)
            {
                PopulateUIVertex(ref v, index);
                stream.Add(v);
            }
        }

        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            if (m_Positions.Count >= 65000) throw new ArgumentException("Mesh can not have more than 65000 vertices");
            mesh.SetVertices(m_Positions);
            mesh.SetColors(m_Colors);
            mesh.SetUVs(0, m_Uv0S);
            mesh.SetUVs(1, m_Uv1S);
            mesh.SetUVs(2, m_Uv2S);
            mesh.SetUVs(3, m_Uv3S);
            mesh.SetNormals(m_Normals);
            mesh.SetTangents(m_Tangents);
            mesh.SetTriangles(m_Indices, 0);
            mesh.RecalculateBounds();
        }

        // Copies the UI channels of one mesh into another (CanvasRenderer keeps its own copy).
        internal static void CopyMesh(Mesh from, Mesh to)
        {
            to.Clear();
            if (from == null) return;
            to.SetVertices(new List<Vector3>(from.vertices));
            to.SetColors(new List<Color32>(from.colors32));
            var uvs = new List<Vector4>();
            for (int channel = 0; channel < 4; channel++)
            {
                from.GetUVs(channel, uvs);
                to.SetUVs(channel, uvs);
            }
            to.SetNormals(new List<Vector3>(from.normals));
            to.SetTangents(new List<Vector4>(from.tangents));
            to.SetTriangles(new List<int>(from.triangles), 0);
            to.RecalculateBounds();
        }
    }
}
