// Stand-in for Unity's uGUI controls (not the real engine): Selectable with its states and navigation, Button,
// Slider and Scrollbar with pointer dragging and arrow keys.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    // A control the event system can select, hover and press; it tints its target graphic by state and moves the
    // selection to its neighbours on arrow keys (explicitly set or found by direction).
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        static readonly List<Selectable> s_Selectables = new List<Selectable>();

        Navigation m_Navigation = Navigation.defaultNavigation;
        Transition m_Transition = Transition.ColorTint;
        ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        Graphic m_TargetGraphic;
        bool m_Interactable = true;

        protected bool isPointerInside { get; set; }
        protected bool isPointerDown { get; set; }
        protected bool hasSelection { get; set; }

        public Navigation navigation { get => m_Navigation; set { m_Navigation = value; OnSetProperty(); } }
        public Transition transition { get => m_Transition; set { m_Transition = value; OnSetProperty(); } }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        // Interactable unless turned off here or by an enclosing CanvasGroup.
        public virtual bool IsInteractable() => m_Interactable && CanvasGroup.AllowsInteraction(transform);

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Selectables.Contains(this)) s_Selectables.Add(this);
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) hasSelection = true;
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            isPointerInside = isPointerDown = hasSelection = false;
            // Here the tint snaps to the normal or disabled colour for the cleared state. Unity's
            // Selectable instead clears its state on disable by snapping a ColorTint target
            // straight to white.
            DoStateTransition(currentSelectionState, true);
            base.OnDisable();
        }

        /// <summary>
        /// A property change always snaps the tint in this stub. In play mode Unity's Selectable
        /// fades to the new state's tint over fadeDuration, and it snaps only in the editor outside
        /// play mode.
        /// </summary>
        void OnSetProperty() { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, true); }

        protected void EvaluateAndTransitionToSelectionState()
        {
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(currentSelectionState, false);
        }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // Only ColorTint has any effect in this stub; SpriteSwap and Animation leave the
            // control unchanged. Unity's Selectable swaps the target image's sprite or fires the
            // state's animator trigger for those modes.
            if (m_Transition != Transition.ColorTint || !m_TargetGraphic) return;
            Color tint = state switch
            {
                SelectionState.Highlighted => m_Colors.highlightedColor,
                SelectionState.Pressed => m_Colors.pressedColor,
                SelectionState.Selected => m_Colors.selectedColor,
                SelectionState.Disabled => m_Colors.disabledColor,
                _ => m_Colors.normalColor,
            };
            m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        // The best selectable in that direction: ahead of this control's edge, favouring near and straight ahead.
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 localDir = Quaternion.Inverse(transform.rotation) * dir;
            Vector3 from = transform.TransformPoint(PointOnRectEdge(transform as RectTransform, localDir));
            float bestScore = float.NegativeInfinity;
            Selectable best = null;
            foreach (Selectable candidate in s_Selectables)
            {
                if (candidate == this || !candidate || !candidate.IsInteractable() || candidate.navigation.mode == Navigation.Mode.None) continue;
                var rect = candidate.transform as RectTransform;
                Vector3 center = rect ? (Vector3)rect.rect.center : Vector3.zero;
                Vector3 toCandidate = candidate.transform.TransformPoint(center) - from;
                float ahead = Vector3.Dot(dir, toCandidate);
                if (ahead <= 0) continue;
                float s = ahead / toCandidate.sqrMagnitude;
                if (s > bestScore) { bestScore = s; best = candidate; }
            }
            return best;
        }

        static Vector3 PointOnRectEdge(RectTransform rect, Vector2 dir)
        {
            if (!rect) return Vector3.zero;
            if (dir != Vector2.zero) dir /= Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            return rect.rect.center + Vector2.Scale(rect.rect.size, dir * 0.5f);
        }

        public virtual Selectable FindSelectableOnLeft() => Find(m_Navigation.selectOnLeft, Navigation.Mode.Horizontal, Vector3.left);
        public virtual Selectable FindSelectableOnRight() => Find(m_Navigation.selectOnRight, Navigation.Mode.Horizontal, Vector3.right);
        public virtual Selectable FindSelectableOnUp() => Find(m_Navigation.selectOnUp, Navigation.Mode.Vertical, Vector3.up);
        public virtual Selectable FindSelectableOnDown() => Find(m_Navigation.selectOnDown, Navigation.Mode.Vertical, Vector3.down);

        Selectable Find(Selectable explicitTarget, Navigation.Mode axis, Vector3 direction)
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit) return explicitTarget;
            if ((m_Navigation.mode & axis) != 0) return FindSelectable(transform.rotation * direction);
            return null;
        }

        void Navigate(AxisEventData eventData, Selectable target)
        {
            if (target && target.IsActive()) eventData.selectedObject = target.gameObject;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: Navigate(eventData, FindSelectableOnRight()); break;
                case MoveDirection.Up: Navigate(eventData, FindSelectableOnUp()); break;
                case MoveDirection.Left: Navigate(eventData, FindSelectableOnLeft()); break;
                case MoveDirection.Down: Navigate(eventData, FindSelectableOnDown()); break;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && EventSystem.current)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; EvaluateAndTransitionToSelectionState(); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; EvaluateAndTransitionToSelectionState(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; EvaluateAndTransitionToSelectionState(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; EvaluateAndTransitionToSelectionState(); }

        public virtual void Select()
        {
            if (!EventSystem.current || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        // Submit (Enter on the selected button) presses it and shows the pressed tint for the fade time.
        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
            if (!IsActive() || !IsInteractable()) return;
            DoStateTransition(SelectionState.Pressed, false);
            StartCoroutine(FinishSubmit());
        }

        IEnumerator FinishSubmit()
        {
            float end = Time.unscaledTime + colors.fadeDuration;
            while (Time.unscaledTime < end) yield return null;
            DoStateTransition(currentSelectionState, false);
        }
    }

    // A value between minValue and maxValue shown by the fill and handle anchors; dragging inside the handle's
    // parent sets it from the pointer, arrow keys step it.
    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        RectTransform m_FillRect, m_HandleRect, m_FillContainerRect, m_HandleContainerRect;
        Direction m_Direction = Direction.LeftToRight;
        float m_MinValue, m_MaxValue = 1f, m_Value;
        bool m_WholeNumbers;
        Vector2 m_Offset;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public RectTransform fillRect { get => m_FillRect; set { m_FillRect = value; UpdateCachedReferences(); UpdateVisuals(); } }
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateCachedReferences(); UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); UpdateVisuals(); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); UpdateVisuals(); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); UpdateVisuals(); } }

        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }

        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0 : Mathf.InverseLerp(m_MinValue, m_MaxValue, value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }

        int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
        float stepSize => m_WholeNumbers ? 1 : (m_MaxValue - m_MinValue) * 0.1f;

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateCachedReferences();
            Set(m_Value, false);
            UpdateVisuals();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (IsActive()) UpdateVisuals();
        }

        void UpdateCachedReferences()
        {
            m_FillContainerRect = m_FillRect && m_FillRect != (RectTransform)transform ? m_FillRect.parent as RectTransform : null;
            m_HandleContainerRect = m_HandleRect && m_HandleRect != (RectTransform)transform ? m_HandleRect.parent as RectTransform : null;
        }

        float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            return m_WholeNumbers ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(newValue);
        }

        // The fill stretches from the start to the value, the handle sits at the value.
        void UpdateVisuals()
        {
            float position = reverseValue ? 1f - normalizedValue : normalizedValue;
            // This stub always shows the fill by moving the fill rect's anchors. Unity's Slider
            // sets fillAmount instead when the fill has an Image of the Filled type, and leaves
            // the anchors alone in that case.
            if (m_FillContainerRect)
            {
                Vector3 anchorMin = Vector2.zero, anchorMax = Vector2.one;
                if (reverseValue) anchorMin[axis] = position;
                else anchorMax[axis] = position;
                m_FillRect.anchorMin = anchorMin;
                m_FillRect.anchorMax = anchorMax;
            }
            if (m_HandleContainerRect)
            {
                Vector3 anchorMin = Vector2.zero, anchorMax = Vector2.one;
                anchorMin[axis] = anchorMax[axis] = position;
                m_HandleRect.anchorMin = anchorMin;
                m_HandleRect.anchorMax = anchorMax;
            }
        }

        void UpdateDrag(PointerEventData eventData, Camera cam)
        {
            RectTransform clickRect = m_HandleContainerRect ? m_HandleContainerRect : m_FillContainerRect;
            Vector3 size = clickRect ? clickRect.rect.size : Vector2.zero;
            if (size[axis] <= 0) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, eventData.position, cam, out Vector2 local)) return;
            local -= clickRect.rect.position;
            Vector3 along = local - m_Offset;
            float v = Mathf.Clamp01(along[axis] / size[axis]);
            normalizedValue = reverseValue ? 1f - v : v;
        }

        bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        // Pressing on the handle keeps the grab offset; pressing elsewhere jumps there.
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            m_Offset = Vector2.zero;
            Vector2 pressPosition = eventData.pointerPressRaycast.screenPosition;
            if (m_HandleContainerRect && RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, pressPosition, eventData.enterEventCamera))
            {
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, pressPosition, eventData.pressEventCamera, out Vector2 local))
                    m_Offset = local;
            }
            else UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            switch (eventData.moveDir)
            {
                case MoveDirection.Left when axis == 0 && FindSelectableOnLeft() == null: Set(reverseValue ? value + stepSize : value - stepSize); break;
                case MoveDirection.Right when axis == 0 && FindSelectableOnRight() == null: Set(reverseValue ? value - stepSize : value + stepSize); break;
                case MoveDirection.Up when axis == 1 && FindSelectableOnUp() == null: Set(reverseValue ? value - stepSize : value + stepSize); break;
                case MoveDirection.Down when axis == 1 && FindSelectableOnDown() == null: Set(reverseValue ? value + stepSize : value - stepSize); break;
                default: base.OnMove(eventData); break;
            }
        }

        // Along its own axis automatic navigation is taken by the value keys.
        public override Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnLeft();
        public override Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnRight();
        public override Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnUp();
        public override Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnDown();
    }

    // A 0..1 position with a handle of relative size inside its parent; dragging the handle or holding the pointer
    // on the track (one page per frame towards the pointer) changes it.
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        RectTransform m_HandleRect, m_ContainerRect;
        Direction m_Direction = Direction.LeftToRight;
        float m_Value, m_Size = 0.2f;
        Vector2 m_Offset;
        bool isPointerDownAndNotDragging;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateCachedReferences(); UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value); }

        int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
        /// <summary>
        /// This stub fixes the step at a tenth of the range. Unity's Scrollbar also has a
        /// numberOfSteps setting. Above 1, that setting makes the arrow-key step one interval, 1 /
        /// (numberOfSteps − 1), and snaps value to those steps.
        /// </summary>
        const float stepSize = 0.1f;

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateCachedReferences();
            Set(m_Value, false);
            UpdateVisuals();
        }

        protected override void OnDisable()
        {
            isPointerDownAndNotDragging = false;
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            if (IsActive()) UpdateVisuals();
        }

        void UpdateCachedReferences() => m_ContainerRect = m_HandleRect ? m_HandleRect.parent as RectTransform : null;

        void Set(float input, bool sendCallback = true)
        {
            if (m_Value == input) return;
            m_Value = input;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(input);
        }

        void UpdateVisuals()
        {
            if (!m_ContainerRect) return;
            Vector3 anchorMin = Vector2.zero, anchorMax = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1 - m_Size);
            if (reverseValue) { anchorMin[axis] = 1 - movement - m_Size; anchorMax[axis] = 1 - movement; }
            else { anchorMin[axis] = movement; anchorMax[axis] = movement + m_Size; }
            m_HandleRect.anchorMin = anchorMin;
            m_HandleRect.anchorMax = anchorMax;
        }

        void UpdateDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !m_ContainerRect) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(m_ContainerRect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Vector2 handleCenter = local - m_Offset - m_ContainerRect.rect.position;
            Vector3 handleCorner = handleCenter - (m_HandleRect.rect.size - m_HandleRect.sizeDelta) * 0.5f;
            float parentSize = axis == 0 ? m_ContainerRect.rect.width : m_ContainerRect.rect.height;
            float remaining = parentSize * (1 - m_Size);
            if (remaining <= 0) return;
            float moved = Mathf.Clamp01(handleCorner[axis] / remaining);
            Set(reverseValue ? 1f - moved : moved);
        }

        bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            isPointerDownAndNotDragging = false;
            if (!MayDrag(eventData) || !m_ContainerRect) return;
            m_Offset = Vector2.zero;
            Vector2 pressPosition = eventData.pointerPressRaycast.screenPosition;
            if (RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, pressPosition, eventData.enterEventCamera) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, pressPosition, eventData.pressEventCamera, out Vector2 local))
                m_Offset = local - m_HandleRect.rect.center;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            UpdateDrag(eventData);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            isPointerDownAndNotDragging = true;
            StartCoroutine(ClickRepeat(eventData.pointerPressRaycast.screenPosition, eventData.enterEventCamera));
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            isPointerDownAndNotDragging = false;
        }

        IEnumerator ClickRepeat(Vector2 screenPosition, Camera cam)
        {
            while (isPointerDownAndNotDragging)
            {
                if (!RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, screenPosition, cam) &&
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, screenPosition, cam, out Vector2 local))
                {
                    Vector3 at = local;
                    float change = at[axis] < 0 ? m_Size : -m_Size;
                    float v = Mathf.Clamp01(value + (reverseValue ? change : -change));
                    value = Mathf.Round(v * 10000f) / 10000f;
                }
                yield return new WaitForEndOfFrame();
            }
        }

        public override void OnMove(AxisEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            switch (eventData.moveDir)
            {
                case MoveDirection.Left when axis == 0 && FindSelectableOnLeft() == null: Set(Mathf.Clamp01(reverseValue ? value + stepSize : value - stepSize)); break;
                case MoveDirection.Right when axis == 0 && FindSelectableOnRight() == null: Set(Mathf.Clamp01(reverseValue ? value - stepSize : value + stepSize)); break;
                case MoveDirection.Up when axis == 1 && FindSelectableOnUp() == null: Set(Mathf.Clamp01(reverseValue ? value - stepSize : value + stepSize)); break;
                case MoveDirection.Down when axis == 1 && FindSelectableOnDown() == null: Set(Mathf.Clamp01(reverseValue ? value + stepSize : value - stepSize)); break;
                default: base.OnMove(eventData); break;
            }
        }

        public override Selectable FindSelectableOnLeft() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnLeft();
        public override Selectable FindSelectableOnRight() => navigation.mode == Navigation.Mode.Automatic && axis == 0 ? null : base.FindSelectableOnRight();
        public override Selectable FindSelectableOnUp() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnUp();
        public override Selectable FindSelectableOnDown() => navigation.mode == Navigation.Mode.Automatic && axis == 1 ? null : base.FindSelectableOnDown();
    }
}
