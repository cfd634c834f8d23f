// Stand-in for Unity's uGUI canvas (not the real engine): Canvas (drives its RectTransform from the screen and runs
// the per-frame UI update: clipping, then mesh rebuilds), CanvasGroup, CanvasRenderer (keeps the built mesh), UIVertex.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {

        static readonly List<Canvas> s_Canvases = new List<Canvas>();

        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set { m_ScaleFactor = value > 0f ? value : 1f; DriveRect(); }
        }

        public bool isRootCanvas => rootCanvas == this;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c && c.isActiveAndEnabled) root = c;
                }
                return root;
            }
        }

        void OnEnable()
        {
            if (!s_Canvases.Contains(this)) s_Canvases.Add(this);
            DriveRect();
        }

        void OnDisable() => s_Canvases.Remove(this);

        // A root screen-space canvas covers the screen: its rect is the screen size in canvas units and its world
        // position and scale put canvas units onto screen pixels.
        void DriveRect()
        {
            if (!isActiveAndEnabled || renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt) || !isRootCanvas) return;
            var size = new Vector2(Screen.width, Screen.height);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            var scale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
            if (rt.localScale != scale) rt.localScale = scale;
            if (rt.localRotation != Quaternion.identity) rt.localRotation = Quaternion.identity;
            if (rt.sizeDelta != size / m_ScaleFactor) rt.sizeDelta = size / m_ScaleFactor;
            if (rt.anchoredPosition != size * 0.5f) rt.anchoredPosition = size * 0.5f;
        }

        // The UI's part of a rendered frame, also run on demand: canvases follow the screen, masks clip and cull,
        // and every dirty graphic rebuilds its mesh.
        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in s_Canvases.ToArray())
                if (canvas) canvas.DriveRect();
            RectMask2D.PerformClipping();
            Graphic.RebuildDirty();
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        // False when an enabled group above (up to one that ignores its parents) is not interactable.
        internal static bool AllowsInteraction(Transform from)
        {
            for (Transform t = from; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.isActiveAndEnabled) continue;
                    if (!group.interactable) return false;
                    stop |= group.ignoreParentGroups;
                }
                if (stop) break;
            }
            return true;
        }
    }

    // Holds what a Graphic last built: its mesh (a copy, readable through GetMesh), material, texture, tint colour,
    // rect clipping and the cull flag that masks set.
    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        [NonSerialized] Mesh m_Mesh;
        Color m_Color = Color.white;
        Material m_Material;
        Texture m_Texture;

        public bool cull { get; set; }
        public bool hasRectClipping { get; private set; }
        public Rect clipRect { get; private set; }
        public int absoluteDepth { get; internal set; } = -1;

        public void SetMesh(Mesh mesh)
        {
            if (m_Mesh == null) m_Mesh = new Mesh { name = "UI mesh" };
            VertexHelper.CopyMesh(mesh, m_Mesh);
        }

        public Mesh GetMesh() => m_Mesh;

        public void Clear()
        {
            if (m_Mesh != null) m_Mesh.Clear();
            m_Material = null;
            m_Texture = null;
        }

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;

        public void SetMaterial(Material material, Texture texture) { m_Material = material; m_Texture = texture; }

        public void EnableRectClipping(Rect rect) { hasRectClipping = true; clipRect = rect; }
        public void DisableRectClipping() { hasRectClipping = false; clipRect = default; }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            normal = Vector3.back,
            tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector4.zero,
            uv1 = Vector4.zero,
            uv2 = Vector4.zero,
            uv3 = Vector4.zero,
        };
    }
}
