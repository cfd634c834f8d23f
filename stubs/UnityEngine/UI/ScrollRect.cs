// Stand-in for Unity's uGUI ScrollRect (not the real engine): content moved inside a viewport by drag and wheel,
// with clamped or elastic edges, inertia and linked scrollbars.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        RectTransform m_Content, m_Viewport;
        /// <summary>
        /// Only a vertical scrollbar is linked in this stub; Unity's ScrollRect also links a
        /// horizontal scrollbar, with its own visibility mode, and has spacing settings for both
        /// scrollbars.
        /// </summary>
        Scrollbar m_VerticalScrollbar;
        bool m_Horizontal = true, m_Vertical = true;
        Vector2 m_Velocity;
        bool m_Dragging, m_Scrolling;
        Vector2 m_PointerStartLocalCursor, m_ContentStartPosition;
        Bounds m_ContentBounds, m_ViewBounds, m_PrevContentBounds, m_PrevViewBounds;
        Vector2 m_PrevPosition;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public Vector2 velocity { get => m_Velocity; set => m_Velocity = value; }

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (m_Vertical && m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected RectTransform viewRect => m_Viewport ? m_Viewport : (RectTransform)transform;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Vertical && m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }

        protected override void OnDisable()
        {
            if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            m_Dragging = false;
            m_Scrolling = false;
            m_Velocity = Vector2.zero;
            base.OnDisable();
        }

        public virtual void StopMovement() => m_Velocity = Vector2.zero;

        // The wheel moves the content by scrollDelta times scrollSensitivity (up is positive).
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !m_Content) return;
            UpdateBounds();
            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0;
            }
            if (data.IsScrolling()) m_Scrolling = true;
            Vector2 position = m_Content.anchoredPosition + delta * scrollSensitivity;
            if (movementType == MovementType.Clamped) position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateBounds();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !m_Content) return;
            UpdateBounds();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        // The content follows the pointer from where the drag began; past an edge it stretches (elastic) or stops.
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out Vector2 localCursor)) return;
            UpdateBounds();
            Vector2 position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
            Vector2 offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (movementType == MovementType.Elastic)
            {
                if (offset.x != 0) position.x -= RubberDelta(offset.x, m_ViewBounds.size.x);
                if (offset.y != 0) position.y -= RubberDelta(offset.y, m_ViewBounds.size.y);
            }
            SetContentAnchoredPosition(position);
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal) position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                UpdateBounds();
            }
        }

        // Per frame: springs back past the edges, glides with decaying velocity after a drag, keeps the scrollbars
        // in step and reports a changed position.
        protected virtual void LateUpdate()
        {
            if (!m_Content) return;
            // In this stub, no pending layout rebuild is forced before the bounds are read, so
            // content that a layout group has not yet resized is measured as it stands; Unity's
            // ScrollRect rebuilds layout first here and in SetNormalizedPosition.
            UpdateBounds();
            float deltaTime = Time.unscaledDeltaTime;
            Vector2 offset = CalculateOffset(Vector2.zero);
            if (deltaTime > 0f)
            {
                if (!m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero))
                {
                    Vector3 position = m_Content.anchoredPosition, anchored = position, velocity = m_Velocity, over = offset;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        if (movementType == MovementType.Elastic && over[axis] != 0)
                        {
                            float speed = velocity[axis];
                            float smoothTime = m_Scrolling ? elasticity * 3f : elasticity;
                            position[axis] = Mathf.SmoothDamp(anchored[axis], anchored[axis] + over[axis], ref speed, smoothTime, Mathf.Infinity, deltaTime);
                            if (Mathf.Abs(speed) < 1) speed = 0;
                            velocity[axis] = speed;
                        }
                        else
                        {
                            // This stub always glides with decaying velocity once the content is
                            // inside its edges. Unity's ScrollRect does so only while its inertia
                            // setting is on, which is the default; with inertia off it zeroes the
                            // velocity and also skips measuring drag velocity in the dragging
                            // branch below.
                            velocity[axis] *= Mathf.Pow(decelerationRate, deltaTime);
                            if (Mathf.Abs(velocity[axis]) < 1) velocity[axis] = 0;
                            position[axis] += velocity[axis] * deltaTime;
                        }
                    }
                    m_Velocity = velocity;
                    Vector2 target = position;
                    if (movementType == MovementType.Clamped)
                    {
                        offset = CalculateOffset(target - m_Content.anchoredPosition);
                        target += offset;
                    }
                    SetContentAnchoredPosition(target);
                }
                if (m_Dragging)
                {
                    Vector2 newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / deltaTime;
                    m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, deltaTime * 10);
                }
            }
            if (m_ViewBounds != m_PrevViewBounds || m_ContentBounds != m_PrevContentBounds || m_Content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars(offset);
                onValueChanged.Invoke(normalizedPosition);
                m_PrevPosition = m_Content.anchoredPosition;
                m_PrevViewBounds = m_ViewBounds;
                m_PrevContentBounds = m_ContentBounds;
            }
            // In this stub, AutoHideAndExpandViewport acts like AutoHide and only shows or hides
            // the scrollbar. Unity's ScrollRect also acts as a layout group and, for that mode,
            // shrinks or grows the viewport by the scrollbar's width and spacing.
            UpdateScrollbarVisibility();
            m_Scrolling = false;
        }

        void UpdateScrollbars(Vector2 offset)
        {
            if (m_VerticalScrollbar)
            {
                m_VerticalScrollbar.size = m_ContentBounds.size.y > 0 ? Mathf.Clamp01((m_ViewBounds.size.y - Mathf.Abs(offset.y)) / m_ContentBounds.size.y) : 1;
                m_VerticalScrollbar.value = verticalNormalizedPosition;
            }
        }

        void UpdateScrollbarVisibility()
        {
            UpdateOneScrollbarVisibility(m_ContentBounds.size.y > m_ViewBounds.size.y + 0.01f, m_Vertical, verticalScrollbarVisibility, m_VerticalScrollbar);
        }

        static void UpdateOneScrollbarVisibility(bool scrollingNeeded, bool axisEnabled, ScrollbarVisibility visibility, Scrollbar scrollbar)
        {
            if (!scrollbar) return;
            bool show = visibility == ScrollbarVisibility.Permanent ? axisEnabled : scrollingNeeded;
            if (scrollbar.gameObject.activeSelf != show) scrollbar.gameObject.SetActive(show);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        public float horizontalNormalizedPosition { get => NormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => NormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        // 0 at the bottom/left end of the content, 1 at the top/right.
        float NormalizedPosition(int axis)
        {
            UpdateBounds();
            if (m_ContentBounds.size[axis] <= m_ViewBounds.size[axis] || Mathf.Approximately(m_ContentBounds.size[axis], m_ViewBounds.size[axis]))
                return m_ViewBounds.min[axis] > m_ContentBounds.min[axis] ? 1 : 0;
            return (m_ViewBounds.min[axis] - m_ContentBounds.min[axis]) / (m_ContentBounds.size[axis] - m_ViewBounds.size[axis]);
        }

        void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (!m_Content) return;
            UpdateBounds();
            float hiddenLength = m_ContentBounds.size[axis] - m_ViewBounds.size[axis];
            float contentMin = m_ViewBounds.min[axis] - value * hiddenLength;
            Vector3 anchored = m_Content.anchoredPosition, velocity = m_Velocity;
            float newPosition = anchored[axis] + contentMin - m_ContentBounds.min[axis];
            if (Mathf.Abs(anchored[axis] - newPosition) > 0.01f)
            {
                anchored[axis] = newPosition;
                m_Content.anchoredPosition = anchored;
                velocity[axis] = 0;
                m_Velocity = velocity;
                UpdateBounds();
            }
        }

        static float RubberDelta(float overStretching, float viewSize) =>
            (1 - 1 / (Mathf.Abs(overStretching) * 0.55f / viewSize + 1)) * viewSize * Mathf.Sign(overStretching);

        // View and content boxes in the view's space; content smaller than the view is grown around its pivot, and
        // with Clamped movement a content already outside is brought back.
        protected void UpdateBounds()
        {
            Rect view = viewRect.rect;
            m_ViewBounds = new Bounds(view.center, view.size);
            m_ContentBounds = GetBounds();
            if (!m_Content) return;
            Vector3 contentSize = m_ContentBounds.size, contentPos = m_ContentBounds.center;
            Vector2 contentPivot = m_Content.pivot;
            AdjustBounds(ref m_ViewBounds, ref contentPivot, ref contentSize, ref contentPos);
            m_ContentBounds.size = contentSize;
            m_ContentBounds.center = contentPos;
            if (movementType != MovementType.Clamped) return;
            Vector3 delta = Vector3.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                if (m_ViewBounds.max[axis] > m_ContentBounds.max[axis])
                    delta[axis] = Mathf.Min(m_ViewBounds.min[axis] - m_ContentBounds.min[axis], m_ViewBounds.max[axis] - m_ContentBounds.max[axis]);
                else if (m_ViewBounds.min[axis] < m_ContentBounds.min[axis])
                    delta[axis] = Mathf.Max(m_ViewBounds.min[axis] - m_ContentBounds.min[axis], m_ViewBounds.max[axis] - m_ContentBounds.max[axis]);
            }
            if (delta.sqrMagnitude > float.Epsilon)
            {
                contentPos = m_Content.anchoredPosition + (Vector2)delta;
                if (!m_Horizontal) contentPos.x = m_Content.anchoredPosition.x;
                if (!m_Vertical) contentPos.y = m_Content.anchoredPosition.y;
                AdjustBounds(ref m_ViewBounds, ref contentPivot, ref contentSize, ref contentPos);
            }
        }

        static void AdjustBounds(ref Bounds viewBounds, ref Vector2 contentPivot, ref Vector3 contentSize, ref Vector3 contentPos)
        {
            Vector3 excess = viewBounds.size - contentSize;
            if (excess.x > 0) { contentPos.x -= excess.x * (contentPivot.x - 0.5f); contentSize.x = viewBounds.size.x; }
            if (excess.y > 0) { contentPos.y -= excess.y * (contentPivot.y - 0.5f); contentSize.y = viewBounds.size.y; }
        }

        Bounds GetBounds()
        {
            if (!m_Content) return new Bounds();
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Matrix4x4 toView = viewRect.worldToLocalMatrix;
            Vector3 min = toView.MultiplyPoint3x4(corners[0]), max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector3 p = toView.MultiplyPoint3x4(corners[i]);
                min = Vector3.Min(p, min);
                max = Vector3.Max(p, max);
            }
            var bounds = new Bounds(min, Vector3.zero);
            bounds.Encapsulate(max);
            return bounds;
        }

        // The correction that keeps the content covering the view after moving it by delta.
        protected Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Vector2 min = m_ContentBounds.min, max = m_ContentBounds.max;
            if (m_Horizontal)
            {
                min.x += delta.x; max.x += delta.x;
                float maxOffset = m_ViewBounds.max.x - max.x, minOffset = m_ViewBounds.min.x - min.x;
                if (minOffset < -0.001f) offset.x = minOffset;
                else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (m_Vertical)
            {
                min.y += delta.y; max.y += delta.y;
                float maxOffset = m_ViewBounds.max.y - max.y, minOffset = m_ViewBounds.min.y - min.y;
                if (maxOffset > 0.001f) offset.y = maxOffset;
                else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }
    }
}
