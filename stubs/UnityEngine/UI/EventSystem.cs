// Stand-in for Unity's uGUI event system (not the real engine): UIBehaviour, EventSystem, input modules, event data,
// raycast results and ExecuteEvents with the handler interfaces.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IUpdateSelectedHandler : IEventSystemHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual void Reset() => m_Used = false;
        public virtual void Use() => m_Used = true;
        public virtual bool used => m_Used;
    }

    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
        public GameObject selectedObject
        {
            get => m_EventSystem ? m_EventSystem.currentSelectedGameObject : null;
            set => m_EventSystem.SetSelectedGameObject(value, this);
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { moveVector = Vector2.zero; moveDir = MoveDirection.None; }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        GameObject m_PointerPress;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            eligibleForClick = false;
            pointerId = -1;
            position = Vector2.zero;
            delta = Vector2.zero;
            pressPosition = Vector2.zero;
            clickTime = 0f;
            clickCount = 0;
            scrollDelta = Vector2.zero;
            useDragThreshold = true;
            dragging = false;
            button = InputButton.Left;
        }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; internal set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public float clickTime { get; set; }
        public int clickCount { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool useDragThreshold { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
        public Camera enterEventCamera => pointerCurrentRaycast.module ? pointerCurrentRaycast.module.eventCamera : null;
        public Camera pressEventCamera => pointerPressRaycast.module ? pointerPressRaycast.module.eventCamera : null;

        public GameObject pointerPress
        {
            get => m_PointerPress;
            set
            {
                if (m_PointerPress == value) return;
                lastPress = m_PointerPress;
                m_PointerPress = value;
            }
        }

        public bool IsPointerMoving() => delta.sqrMagnitude > 0f;
        public bool IsScrolling() => scrollDelta.sqrMagnitude > 0f;
    }

    public struct RaycastResult
    {
        GameObject m_GameObject;
        public GameObject gameObject { get => m_GameObject; set => m_GameObject = value; }
        public BaseRaycaster module;
        public float distance;
        public float index;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
    }

    // A raycaster finds the objects under a screen point for one canvas (or camera); the event system asks all
    // enabled ones and orders their hits.
    public abstract class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;

        protected override void OnEnable() { base.OnEnable(); if (!s_Raycasters.Contains(this)) s_Raycasters.Add(this); }
        protected override void OnDisable() { s_Raycasters.Remove(this); base.OnDisable(); }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        EventSystem m_EventSystem;
        AxisEventData m_AxisEventData;
        BaseEventData m_BaseEventData;

        protected EventSystem eventSystem => m_EventSystem ? m_EventSystem : m_EventSystem = GetComponent<EventSystem>();

        public abstract void Process();
        public virtual bool IsPointerOverGameObject(int pointerId) => false;

        protected virtual BaseEventData GetBaseEventData()
        {
            if (m_BaseEventData == null) m_BaseEventData = new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            if (m_AxisEventData == null) m_AxisEventData = new AxisEventData(eventSystem);
            m_AxisEventData.Reset();
            m_AxisEventData.moveVector = new Vector2(x, y);
            m_AxisEventData.moveDir = DetermineMoveDirection(x, y, moveDeadZone);
            return m_AxisEventData;
        }

        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone)
        {
            if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            if (Mathf.Abs(x) > Mathf.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        protected static RaycastResult FindFirstRaycast(List<RaycastResult> candidates)
        {
            foreach (RaycastResult candidate in candidates)
                if (candidate.gameObject) return candidate;
            return new RaycastResult();
        }

        protected static GameObject FindCommonRoot(GameObject g1, GameObject g2)
        {
            if (!g1 || !g2) return null;
            for (Transform t1 = g1.transform; t1 != null; t1 = t1.parent)
                for (Transform t2 = g2.transform; t2 != null; t2 = t2.parent)
                    if (t1 == t2) return t1.gameObject;
            return null;
        }

        // Sends exit to the objects the pointer left and enter to the ones it reached, stopping at the common parent.
        protected void HandlePointerExitAndEnter(PointerEventData currentPointerData, GameObject newEnterTarget)
        {
            if (!newEnterTarget || !currentPointerData.pointerEnter)
            {
                foreach (GameObject hovered in currentPointerData.hovered.ToArray())
                    ExecuteEvents.Execute(hovered, currentPointerData, ExecuteEvents.pointerExitHandler);
                currentPointerData.hovered.Clear();
                if (!newEnterTarget)
                {
                    currentPointerData.pointerEnter = null;
                    return;
                }
            }
            if (currentPointerData.pointerEnter == newEnterTarget) return;
            GameObject commonRoot = FindCommonRoot(currentPointerData.pointerEnter, newEnterTarget);
            if (currentPointerData.pointerEnter)
            {
                for (Transform t = currentPointerData.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (commonRoot && commonRoot.transform == t) break;
                    ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerExitHandler);
                    currentPointerData.hovered.Remove(t.gameObject);
                }
            }
            currentPointerData.pointerEnter = newEnterTarget;
            for (Transform t = newEnterTarget.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, currentPointerData, ExecuteEvents.pointerEnterHandler);
                currentPointerData.hovered.Add(t.gameObject);
            }
        }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();

        GameObject m_CurrentSelected;
        BaseInputModule m_CurrentInputModule;
        bool m_SelectionGuard;
        BaseEventData m_DummyData;

        public static EventSystem current => s_EventSystems.Count > 0 ? s_EventSystems[0] : null;

        /// <summary>
        /// Fixed at 10 in this stub; Unity's EventSystem has a settable pixelDragThreshold property
        /// that starts at 10.
        /// </summary>
        internal const int pixelDragThreshold = 10;
        public BaseInputModule currentInputModule => m_CurrentInputModule;
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        public bool alreadySelecting => m_SelectionGuard;

        protected override void OnEnable() { base.OnEnable(); s_EventSystems.Add(this); }

        protected override void OnDisable()
        {
            // The module is dropped without being told here; Unity's OnDisable first calls
            // DeactivateModule on the current input module.
            m_CurrentInputModule = null;
            s_EventSystems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, m_DummyData ??= new BaseEventData(this));

        // Deselect goes to the old object and select to the new one; a selection made from inside these calls is refused.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            try
            {
                if (selected == m_CurrentSelected) return;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_SelectionGuard = false; }
        }

        // Hits of all enabled raycasters under the pointer, topmost first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster module in BaseRaycaster.s_Raycasters.ToArray())
                if (module && module.IsActive()) module.Raycast(eventData, raycastResults);
            raycastResults.Sort(RaycastComparer);
        }

        static int RaycastComparer(RaycastResult lhs, RaycastResult rhs)
        {
            // Unity's comparer first orders hits from raycasters with different event cameras by
            // camera depth, and it compares sorting layers before sortingOrder; this stub does
            // neither.
            if (lhs.module != rhs.module)
            {
                if (lhs.module.sortOrderPriority != rhs.module.sortOrderPriority) return rhs.module.sortOrderPriority.CompareTo(lhs.module.sortOrderPriority);
                if (lhs.module.renderOrderPriority != rhs.module.renderOrderPriority) return rhs.module.renderOrderPriority.CompareTo(lhs.module.renderOrderPriority);
            }
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module == rhs.module) return rhs.depth.CompareTo(lhs.depth);
            if (lhs.distance != rhs.distance) return lhs.distance.CompareTo(rhs.distance);
            return lhs.index.CompareTo(rhs.index);
        }

        public bool IsPointerOverGameObject(int pointerId) => m_CurrentInputModule && m_CurrentInputModule.IsPointerOverGameObject(pointerId);

        // Only the current event system runs: its first active input module processes; a module that just took over
        // starts with the next frame.
        protected virtual void Update()
        {
            if (current != this) return;
            BaseInputModule active = null;
            // This stub takes the first module whose IsActive is true. Unity also requires
            // IsModuleSupported and ShouldActivateModule, calls UpdateModule on every module each
            // frame, and calls DeactivateModule and ActivateModule when the current module
            // changes.
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
                if (module.IsActive()) { active = module; break; }
            if (active != m_CurrentInputModule) m_CurrentInputModule = active;
            else if (active) active.Process();
        }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T result)) throw new ArgumentException("Invalid type: " + data.GetType() + " passed to event expecting " + typeof(T));
            return result;
        }

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler { get; } = (h, d) => h.OnUpdateSelected(d);
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, d) => h.OnSelect(d);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, d) => h.OnDeselect(d);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, d) => h.OnSubmit(d);

        // The target's enabled components that implement T, in component order.
        static List<T> GetEventList<T>(GameObject go) where T : IEventSystemHandler
        {
            var results = new List<T>();
            if (!go || !go.activeInHierarchy) return results;
            foreach (Component component in go.GetComponents<Component>())
            {
                if (!(component is T handler)) continue;
                if (component is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                results.Add(handler);
            }
            return results;
        }

        // Calls the handler on every matching component of the target; exceptions are logged. True when one was called.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = GetEventList<T>(target);
            foreach (T handler in handlers)
            {
                if (handler is Object obj && !obj) continue;
                try { functor(handler, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        // Walks up from root and executes on the first object that handles the event; returns that object.
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (Transform t = root ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => GetEventList<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }
}
