// Stand-in for the Input System's UI input module (not the real engine): turns the current mouse and the keyboards
// into EventSystem events: pointer enter/exit, down/up/click (with click counts), drag, scroll, and
// move/submit for the selected object.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Input is read straight from Mouse.current and from every enabled keyboard, using fixed keys.
    /// The Input System's module takes it from configurable input actions, which also cover
    /// gamepad, touch and a cancel action. Unlike that module, this one never sends cancel events.
    /// </summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        // What one mouse button pressed; swapped into the shared pointer event while that button is processed.
        sealed class ButtonState
        {
            public GameObject pointerPress, lastPress, rawPointerPress, pointerClick, pointerDrag;
            public RaycastResult pointerPressRaycast;
            public bool eligibleForClick, dragging, useDragThreshold = true;
            public Vector2 pressPosition;
            public float clickTime;
            public int clickCount;

            public void CopyTo(PointerEventData e)
            {
                e.pointerPress = pointerPress;
                e.lastPress = lastPress;
                e.rawPointerPress = rawPointerPress;
                e.pointerClick = pointerClick;
                e.pointerDrag = pointerDrag;
                e.pointerPressRaycast = pointerPressRaycast;
                e.eligibleForClick = eligibleForClick;
                e.dragging = dragging;
                e.useDragThreshold = useDragThreshold;
                e.pressPosition = pressPosition;
                e.clickTime = clickTime;
                e.clickCount = clickCount;
            }

            public void CopyFrom(PointerEventData e)
            {
                pointerPress = e.pointerPress;
                lastPress = e.lastPress;
                rawPointerPress = e.rawPointerPress;
                pointerClick = e.pointerClick;
                pointerDrag = e.pointerDrag;
                pointerPressRaycast = e.pointerPressRaycast;
                eligibleForClick = e.eligibleForClick;
                dragging = e.dragging;
                useDragThreshold = e.useDragThreshold;
                pressPosition = e.pressPosition;
                clickTime = e.clickTime;
                clickCount = e.clickCount;
            }
        }

        const float ClickSpeed = 0.3f, PixelsPerLine = 20f, MoveDeadZone = 0.6f;

        readonly List<RaycastResult> m_Hits = new List<RaycastResult>();
        readonly ButtonState[] m_Buttons = { new ButtonState(), new ButtonState(), new ButtonState() };
        PointerEventData m_Pointer;
        Vector2 m_LastPosition;
        bool m_HasPosition;
        MoveDirection m_LastMoveDir = MoveDirection.None;
        float m_NextMoveTime;

        /// <summary>
        /// These are fixed constants here. The Input System's module exposes moveRepeatDelay and
        /// moveRepeatRate as settable properties, with these values as defaults.
        /// </summary>
        const float moveRepeatDelay = 0.5f, moveRepeatRate = 0.1f;

        /// <summary>
        /// The id argument is ignored, so the answer always concerns the single mouse pointer. The
        /// Input System's module instead looks up the pointer or touch with the given id.
        /// </summary>
        public override bool IsPointerOverGameObject(int pointerOrTouchId) => m_Pointer != null && m_Pointer.pointerEnter;

        public override void Process()
        {
            if (!eventSystem) return;
            ProcessNavigation();
            ProcessPointer();
        }

        protected override void OnDisable()
        {
            if (m_Pointer != null)
            {
                HandlePointerExitAndEnter(m_Pointer, null);
                foreach (ButtonState button in m_Buttons) button.CopyFrom(new PointerEventData(eventSystem));
            }
            m_HasPosition = false;
            base.OnDisable();
        }

        void ProcessPointer()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.added || !mouse.enabled) return;
            PointerEventData e = m_Pointer ??= new PointerEventData(eventSystem);
            e.pointerId = mouse.deviceId;
            // A locked cursor does not point at the UI.
            Vector2 position = Cursor.lockState == CursorLockMode.Locked ? new Vector2(-1f, -1f) : mouse.position.ReadValue();
            e.delta = m_HasPosition ? position - m_LastPosition : Vector2.zero;
            m_LastPosition = position;
            m_HasPosition = true;
            e.position = position;
            e.scrollDelta = mouse.scroll.ReadValue() / PixelsPerLine;
            e.Reset();

            eventSystem.RaycastAll(e, m_Hits);
            e.pointerCurrentRaycast = FindFirstRaycast(m_Hits);
            m_Hits.Clear();
            HandlePointerExitAndEnter(e, e.pointerCurrentRaycast.gameObject);

            ProcessButton(m_Buttons[0], mouse.leftButton, PointerEventData.InputButton.Left, e);
            ProcessButton(m_Buttons[1], mouse.rightButton, PointerEventData.InputButton.Right, e);
            ProcessButton(m_Buttons[2], mouse.middleButton, PointerEventData.InputButton.Middle, e);
            e.button = PointerEventData.InputButton.Left;

            if (e.scrollDelta.sqrMagnitude > 0f)
            {
                GameObject scrollHandler = ExecuteEvents.GetEventHandler<IScrollHandler>(e.pointerEnter);
                ExecuteEvents.ExecuteHierarchy(scrollHandler, e, ExecuteEvents.scrollHandler);
            }
        }

        void ProcessButton(ButtonState state, Controls.ButtonControl control, PointerEventData.InputButton button, PointerEventData e)
        {
            e.button = button;
            state.CopyTo(e);
            GameObject over = e.pointerCurrentRaycast.gameObject;
            if (control.wasPressedThisFrame)
            {
                e.delta = Vector2.zero;
                e.dragging = false;
                e.pressPosition = e.position;
                e.pointerPressRaycast = e.pointerCurrentRaycast;
                e.eligibleForClick = true;
                e.useDragThreshold = true;
                // Pressing somewhere else drops the selection; the pressed control may select itself.
                GameObject selectHandler = ExecuteEvents.GetEventHandler<ISelectHandler>(over);
                // Here a press on anything other than the selection's own select handler always
                // clears the selection, including a press on empty space. The Input System's
                // module has a deselectOnBackgroundClick setting that can keep the selection when
                // nothing is hit.
                if (selectHandler != eventSystem.currentSelectedGameObject) eventSystem.SetSelectedGameObject(null, e);
                GameObject pressed = ExecuteEvents.ExecuteHierarchy(over, e, ExecuteEvents.pointerDownHandler);
                GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (!pressed) pressed = click;
                float time = Time.unscaledTime;
                e.clickCount = pressed == e.lastPress && time - e.clickTime < ClickSpeed ? e.clickCount + 1 : 1;
                e.clickTime = time;
                e.pointerPress = pressed;
                e.pointerClick = click;
                e.rawPointerPress = over;
                e.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (e.pointerDrag) ExecuteEvents.Execute(e.pointerDrag, e, ExecuteEvents.initializePotentialDrag);
            }
            if (control.wasReleasedThisFrame && (e.pointerPress || e.pointerClick || e.pointerDrag || e.eligibleForClick))
            {
                bool isClick = e.pointerClick && e.pointerClick == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over) && e.eligibleForClick;
                ExecuteEvents.Execute(e.pointerPress, e, ExecuteEvents.pointerUpHandler);
                if (isClick) ExecuteEvents.Execute(e.pointerClick, e, ExecuteEvents.pointerClickHandler);
                e.eligibleForClick = false;
                e.pointerPress = null;
                e.rawPointerPress = null;
                if (e.dragging && e.pointerDrag) ExecuteEvents.Execute(e.pointerDrag, e, ExecuteEvents.endDragHandler);
                e.dragging = false;
                e.pointerDrag = null;
            }
            else if (control.isPressed) ProcessDrag(e);
            state.CopyFrom(e);
        }

        // A held press that moved past the drag threshold begins a drag; the pressed object then gets its up.
        void ProcessDrag(PointerEventData e)
        {
            if (!e.IsPointerMoving() || Cursor.lockState == CursorLockMode.Locked || !e.pointerDrag) return;
            if (!e.dragging && (!e.useDragThreshold || (e.pressPosition - e.position).sqrMagnitude >= (float)EventSystem.pixelDragThreshold * EventSystem.pixelDragThreshold))
            {
                ExecuteEvents.Execute(e.pointerDrag, e, ExecuteEvents.beginDragHandler);
                e.dragging = true;
            }
            if (!e.dragging) return;
            if (e.pointerPress != e.pointerDrag)
            {
                ExecuteEvents.Execute(e.pointerPress, e, ExecuteEvents.pointerUpHandler);
                e.eligibleForClick = false;
                e.pointerPress = null;
                e.rawPointerPress = null;
            }
            ExecuteEvents.Execute(e.pointerDrag, e, ExecuteEvents.dragHandler);
        }

        // The selected object gets its update first; unless it used it, arrows/WASD move (repeating while held),
        // Enter submits.
        void ProcessNavigation()
        {
            GameObject selected = eventSystem.currentSelectedGameObject;
            bool used = false;
            if (selected)
            {
                BaseEventData data = GetBaseEventData();
                ExecuteEvents.Execute(selected, data, ExecuteEvents.updateSelectedHandler);
                used = data.used;
            }
            Vector2 move = Vector2.zero;
            bool submit = false;
            foreach (InputDevice device in InputSystem.devices)
            {
                if (!(device is Keyboard k) || !k.enabled) continue;
                if (k[Key.LeftArrow].isPressed || k[Key.A].isPressed) move.x -= 1;
                if (k[Key.RightArrow].isPressed || k[Key.D].isPressed) move.x += 1;
                if (k[Key.UpArrow].isPressed || k[Key.W].isPressed) move.y += 1;
                if (k[Key.DownArrow].isPressed || k[Key.S].isPressed) move.y -= 1;
                submit |= k[Key.Enter].wasPressedThisFrame || k[Key.NumpadEnter].wasPressedThisFrame;
            }
            if (move.sqrMagnitude > 1f) move = move.normalized;
            MoveDirection dir = DetermineMoveDirection(move.x, move.y, MoveDeadZone);
            if (dir == MoveDirection.None) m_LastMoveDir = MoveDirection.None;
            else if (!used && selected)
            {
                float now = Time.unscaledTime;
                if (dir != m_LastMoveDir || now >= m_NextMoveTime)
                {
                    m_NextMoveTime = now + (dir != m_LastMoveDir ? moveRepeatDelay : moveRepeatRate);
                    m_LastMoveDir = dir;
                    ExecuteEvents.Execute(selected, GetAxisEventData(move.x, move.y, MoveDeadZone), ExecuteEvents.moveHandler);
                }
            }
            if (used || !eventSystem.currentSelectedGameObject) return;
            if (submit) ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, GetBaseEventData(), ExecuteEvents.submitHandler);
        }
    }
}
