/*
 * Shows a "connecting" state on a UI Text while the owner reports a pending connection and no
 * error: the caption is enlarged and shifted right, an alpha glint sweeps across it, and a 3x3
 * pulsing grid of squares sits to its left. Attach adds this effect and a child grid graphic to
 * the caption, records the caption's starting layout, and subscribes Refresh to the owner's
 * Changed event. Refresh switches between the loading layout and the recorded one, and ModifyMesh
 * places the grid from the text's vertex bounds on each rebuild. Both Update methods dirty the
 * vertices every frame so the animations advance, and the reduced-motion setting stops both
 * animations.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    [RequireComponent(typeof(Text))]
    public sealed class ConnectionLoading : BaseMeshEffect
    {
        MultiplayerController owner; Text caption; ConnectionDriveGraphic drive;
        Vector2 originalPosition; Vector2 originalSize; Color originalColor;
        int originalFontSize; bool originalBestFit;
        const float CaptionScale = 1.35f, GridToCaptionGap = 8.5f, LeadingWidth = 29f;
        public bool Loading { get { return loading; } } bool loading;
        public ConnectionDriveGraphic Drive { get { return drive; } }

        /// <summary>
        /// The values recorded here are what Refresh restores, so they must be read before anything
        /// changes the caption.
        /// </summary>
        public static ConnectionLoading Attach(Text caption, MultiplayerController owner)
        {
            var item = caption.gameObject.AddComponent<ConnectionLoading>();
            item.caption = caption; item.owner = owner;
            item.originalPosition = caption.rectTransform.anchoredPosition;
            item.originalSize = caption.rectTransform.sizeDelta;
            item.originalColor = caption.color;
            item.originalFontSize = caption.fontSize;
            item.originalBestFit = caption.resizeTextForBestFit;
            var grid = new GameObject("Connection drive grid", typeof(RectTransform)).GetComponent<RectTransform>();
            grid.SetParent(caption.transform, false);
            grid.sizeDelta = Vector2.one * ConnectionDriveGraphic.GridSize;
            item.drive = grid.gameObject.AddComponent<ConnectionDriveGraphic>();
            item.drive.color = caption.color; item.drive.raycastTarget = false;
            owner.Changed += item.Refresh;
            // Runs once immediately so the display matches the owner without waiting for Changed
            // to fire.
            item.Refresh();
            return item;
        }

        void Refresh()
        {
            if (!caption || !drive || !owner) return;
            // A non-empty Error overrides a pending connection, so the error text shows instead of
            // the loading state.
            bool pending = owner.ConnectionPending && string.IsNullOrEmpty(owner.Error);
            loading = pending;
            caption.color = originalColor;
            if (pending)
            {
                caption.text = "接続しています";
                // Example: font size 20 scales to 27. Best fit is turned off so it cannot override
                // the enlarged size.
                caption.fontSize = Mathf.RoundToInt(originalFontSize * CaptionScale);
                caption.resizeTextForBestFit = false;
                bool centered = caption.alignment == TextAnchor.MiddleCenter || caption.alignment == TextAnchor.UpperCenter || caption.alignment == TextAnchor.LowerCenter;
                // Centred text moves right by about half of LeadingWidth. Other alignments move by
                // the full 29 units, and the rect is narrowed below by the same amount so the right
                // edge stays put.
                caption.rectTransform.anchoredPosition = originalPosition + Vector2.right * (centered ? 14.5f : LeadingWidth);
                caption.rectTransform.sizeDelta = originalSize - (centered ? Vector2.zero : Vector2.right * LeadingWidth);
            }
            else
            {
                caption.fontSize = originalFontSize;
                caption.resizeTextForBestFit = originalBestFit;
                caption.rectTransform.anchoredPosition = originalPosition;
                caption.rectTransform.sizeDelta = originalSize;
                if (!string.IsNullOrEmpty(owner.Error)) caption.text = owner.Error;
            }
            // SetVerticesDirty makes ModifyMesh run again with the new loading flag and layout.
            drive.gameObject.SetActive(pending);
            caption.SetVerticesDirty();
        }

        /// <summary>
        /// The glint depends on time, so the text mesh has to be rebuilt every frame while loading.
        /// </summary>
        void Update() { if (loading && caption) caption.SetVerticesDirty(); }
        bool Reduced { get { return HopSlashApp.Instance && HopSlashApp.Instance.Settings.reducedMotion; } }

        public override void ModifyMesh(VertexHelper vertices)
        {
            if (!loading || !IsActive() || vertices.currentVertCount == 0) return;
            var vertex = new UIVertex();
            // Bounds of every glyph vertex in the caption's local space, used both to place the
            // grid and to normalise the glint.
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            float minY = float.PositiveInfinity, maxY = float.NegativeInfinity;
            for (int i=0;i<vertices.currentVertCount;i++)
            {
                vertices.PopulateUIVertex(ref vertex, i);
                minX = Mathf.Min(minX, vertex.position.x); maxX = Mathf.Max(maxX, vertex.position.x);
                minY = Mathf.Min(minY, vertex.position.y); maxY = Mathf.Max(maxY, vertex.position.y);
            }
            // Example: minX -50 puts the grid's centre at -50 - 10.25 - 8.5 = -68.75, vertically
            // centred on the text.
            if (drive) drive.rectTransform.localPosition = new Vector3(minX - ConnectionDriveGraphic.GridSize * 0.5f - GridToCaptionGap, (minY + maxY) * 0.5f, 0);
            if (Reduced) return;
            float phase = Mathf.Repeat(Time.unscaledTime, 1.4f) / 1.4f;
            // The minimum of 1 prevents division by zero for zero-width text.
            float width = Mathf.Max(1, maxX - minX);
            for (int i=0;i<vertices.currentVertCount;i++)
            {
                vertices.PopulateUIVertex(ref vertex, i);
                float lane = (vertex.position.x - minX) / width;
                // Glint is 1 at the phase position and falls to 0 at 0.22 of the width away, e.g.
                // lane 0.5 and phase 0.39 gives 0.5.
                float glint = Mathf.Clamp01(1 - Mathf.Abs(lane - phase) / 0.22f);
                // Alpha is scaled between 0.65 and 1: glint 0.5 gives 0.7375, so alpha 200 becomes
                // 148.
                Color32 c = vertex.color; c.a = (byte)Mathf.RoundToInt(c.a * (0.65f + 0.35f * glint * glint)); vertex.color = c;
                vertices.SetUIVertex(vertex, i);
            }
        }

        protected override void OnDisable()
        {
            // Hides the grid while the effect is disabled. OnEnable calls Refresh again to restore
            // it.
            if (drive) drive.gameObject.SetActive(false);
            base.OnDisable();
        }
        /// <summary>
        /// AddComponent runs OnEnable before Attach assigns owner, so Refresh is skipped on that
        /// first call.
        /// </summary>
        protected override void OnEnable(){base.OnEnable();if(owner)Refresh();}
        protected override void OnDestroy()
        { if (owner) owner.Changed -= Refresh; base.OnDestroy(); }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ConnectionDriveGraphic : MaskableGraphic
    {
        /// <summary>
        /// Three cells and two gaps add up to 16.5 + 4 = 20.5, which matches GridSize.
        /// </summary>
        const float Cell = 5.5f, Gap = 2f, Period = 0.65f;
        public const float GridSize = 20.5f;
        void Update() { SetVerticesDirty(); }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = rectTransform.rect;
            bool reduced = HopSlashApp.Instance && HopSlashApp.Instance.Settings.reducedMotion;
            for (int row=0;row<3;row++) for (int col=0;col<3;col++)
            {
                // Each column adds 0.09 s of delay, and the outer rows lag the middle row by 0.09
                // s, so the right corners lag by 0.27 s.
                float delay = (col + Mathf.Abs(row-1)) * 0.09f;
                // A raised cosine over 0.65 s keeps alpha between 0.22 and 1. With reduced motion
                // it stays at 0.8.
                float alpha = reduced ? 0.8f : 0.22f + 0.78f * (0.5f - 0.5f * Mathf.Cos(Mathf.Repeat(Time.unscaledTime - delay, Period) / Period * Mathf.PI * 2));
                var c = color; c.a *= alpha;
                // Cells are laid out from the rect's top-left corner, with rows going downward.
                float x = rect.xMin + col * (Cell + Gap), y = rect.yMax - row * (Cell + Gap);
                int i = mesh.currentVertCount;
                mesh.AddVert(new Vector2(x, y), c, Vector2.zero);
                mesh.AddVert(new Vector2(x + Cell, y), c, Vector2.zero);
                mesh.AddVert(new Vector2(x + Cell, y - Cell), c, Vector2.zero);
                mesh.AddVert(new Vector2(x, y - Cell), c, Vector2.zero);
                // Two triangles per quad, indexed from this cell's first vertex.
                mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
            }
        }
    }
}
