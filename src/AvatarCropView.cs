/*
 * Shows a square window onto an owned texture through a RawImage's uvRect, panned by left-drag or
 * arrow keys and zoomed by the scroll wheel. All input funnels into SetZoom or MoveImage, and both
 * end in RefreshCrop, which clamps Center inside the texture and writes Crop. Initialize must run
 * first; until then RefreshCrop does nothing. A child AvatarCropGuide draws the frame and third
 * lines.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    [RequireComponent(typeof(RawImage))]
    public sealed class AvatarCropView : Selectable, IBeginDragHandler, IDragHandler, IScrollHandler
    {
        public Texture2D Source { get; private set; }
        public float Zoom { get; private set; } = 1;
        public Vector2 Center { get; private set; } = new(.5f, .5f);
        public Rect Crop { get; private set; }
        public event Action<float> ZoomChanged;
        private RawImage cropImage;
        /// <summary>
        /// Takes ownership: OnDestroy destroys Source, so the caller must not destroy or reuse the
        /// texture. A null or destroyed texture throws before any state changes. ResetView comes
        /// last because RefreshCrop writes to cropImage.
        /// </summary>
        public void Initialize(Texture2D owned)
        {
            if (!owned)
                throw new ArgumentException("画像を読み込めませんでした");
            Source = owned;
            cropImage = GetComponent<RawImage>();
            cropImage.texture = owned;
            targetGraphic = cropImage;
            transition = Transition.None;
            navigation = new Navigation { mode = Navigation.Mode.None };
            ResetView();
        }

        public void ResetView()
        {
            Center = new(0.5f, 0.5f);
            SetZoom(1);
        }

        /// <summary>
        /// NaN and infinities are ignored, and other values clamp to 1–6. ZoomChanged fires on
        /// every accepted call, even when clamping leaves Zoom unchanged.
        /// </summary>
        public void SetZoom(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                return;
            Zoom = Mathf.Clamp(value, 1, 6);
            RefreshCrop();
            ZoomChanged?.Invoke(Zoom);
        }

        public void MoveImage(Vector2 viewportDelta)
        {
            if (!Source || !float.IsFinite(viewportDelta.x) || !float.IsFinite(viewportDelta.y))
                return;
            // Scaling by the crop size makes the image follow the pointer: with a crop 0.25 wide,
            // dragging across the full view width to the right moves Center 0.25 to the left.
            Center -= Vector2.Scale(viewportDelta, Crop.size);
            RefreshCrop();
        }

        private void RefreshCrop()
        {
            if (!Source)
                return;
            // side is the crop edge in pixels, so the window is square in pixels. Example: an
            // 800×400 texture at zoom 2 gives side 200 and size (0.25, 0.5), which holds Center.x
            // in 0.125–0.875 and Center.y in 0.25–0.75. At zoom 1 the short axis has size 1, which
            // pins that coordinate to 0.5.
            float side = Mathf.Min(Source.width, Source.height) / Zoom;
            Vector2 size = new(side / Source.width, side / Source.height);
            Center = new(
                Mathf.Clamp(Center.x, size.x * .5f, 1 - size.x * .5f),
                Mathf.Clamp(Center.y, size.y * .5f, 1 - size.y * .5f));
            Crop = new(Center - size * .5f, size);
            cropImage.uvRect = Crop;
        }

        public void OnBeginDrag(PointerEventData data)
        {
            if (data.button == PointerEventData.InputButton.Left)
                Select();
        }

        public void OnDrag(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left)
                return;
            RectTransform rect = (RectTransform)transform;
            // Both the current and previous pointer positions must map into local space. Their
            // difference divided by the rect size is the view fraction that MoveImage expects.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, data.position, data.pressEventCamera, out Vector2 current)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, data.position - data.delta, data.pressEventCamera, out Vector2 previous))
            {
                MoveImage(new((current.x - previous.x) / rect.rect.width,
                    (current.y - previous.y) / rect.rect.height));
            }
        }

        public void OnScroll(PointerEventData data)
        {
            float amount = data.scrollDelta.y;
            // Deltas whose magnitude exceeds 10 are divided by 120 to bring them into the same
            // small range. The clamped amount is applied exponentially, so one unit multiplies
            // Zoom by about 1.127 and an opposite unit undoes it.
            if (Mathf.Abs(amount) > 10f)
                amount /= 120;
            SetZoom(Zoom * Mathf.Exp(Mathf.Clamp(amount, -5, 5) * .12f));
        }

        public override void OnMove(AxisEventData data)
        {
            Vector2 direction = data.moveDir switch
            {
                MoveDirection.Left => Vector2.left,
                MoveDirection.Right => Vector2.right,
                MoveDirection.Up => Vector2.up,
                MoveDirection.Down => Vector2.down,
                _ => Vector2.zero,
            };
            MoveImage(direction * 0.035f);
            data.Use();
        }

        public override void OnSelect(BaseEventData data)
        {
            base.OnSelect(data);
            // The guide's tint depends on this object's selection, so its mesh is rebuilt on both
            // select and deselect.
            GetComponentInChildren<AvatarCropGuide>()?.SetVerticesDirty();
        }

        public override void OnDeselect(BaseEventData data)
        {
            base.OnDeselect(data);
            GetComponentInChildren<AvatarCropGuide>()?.SetVerticesDirty();
        }

        protected override void OnDestroy()
        {
            if (Source)
                Destroy(Source);
            Source = null;
            base.OnDestroy();
        }
    }
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class AvatarCropGuide : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // Gold only when the selected object is the guide's direct parent, so the guide must
            // sit directly under the view.
            Color tint = EventSystem.current
                && EventSystem.current.currentSelectedGameObject == transform.parent.gameObject
                ? GameUI.Gold : GameUI.White;
            void Strip(float x, float y, float width, float height, Color color)
            {
                int i = vh.currentVertCount;
                vh.AddVert(new(x, y), color, Vector2.zero);
                vh.AddVert(new(x, y + height), color, Vector2.zero);
                vh.AddVert(new(x + width, y + height), color, Vector2.zero);
                vh.AddVert(new(x + width, y), color, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            }
            const float thickness = 2f;
            Strip(r.xMin, r.yMin, r.width, thickness, tint);
            Strip(r.xMin, r.yMax - thickness, r.width, thickness, tint);
            Strip(r.xMin, r.yMin, thickness, r.height, tint);
            Strip(r.xMax - thickness, r.yMin, thickness, r.height, tint);
            // With 3 segments the loop draws faint 1-unit lines at one third and two thirds of the
            // width and height.
            const int segments = 3;
            for (int l = 1; l < segments; ++l)
            {
                Strip(r.xMin + r.width * l / segments, r.yMin, 1, r.height, new Color(1, 1, 1, 0.24f));
                Strip(r.xMin, r.yMin + r.height * l / segments, r.width, 1, new Color(1, 1, 1, 0.24f));
            }
        }
        protected override void OnEnable()
        {
            base.OnEnable();
            raycastTarget = false;
        }
    }
    public sealed class LobbyCreateHintState : MonoBehaviour
    {
        public HopSlashApp app;
        public Text label;
        private void Update()
        {
            if (!app || !label)
                return;
            string text = app.LobbyCreateConnected
                ? "ロビーに接続したまま作成します。保存後はマップ追加画面へ戻ります。"
                : "ロビーへの追加は待機状態で行えます。作成したマップはこのPCに保存されます。";
            if (label.text != text)
                label.text = text;
        }
    }
}
