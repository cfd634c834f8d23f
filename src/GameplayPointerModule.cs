using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace HopSlash
{
    /// <summary>
    /// The UI input module while the OS cursor is locked in play: it points at the game's virtual
    /// pointer (HopSlashApp.PointerPosition) and turns the left mouse button into the same hover,
    /// press, drag and click events the native module sends, so the HUD pause button and the volume
    /// slider work under the relative pointer.
    /// </summary>
    public sealed class GameplayPointerModule : BaseInputModule
    {
        readonly List<RaycastResult> hits = new List<RaycastResult>();
        readonly List<GameObject> entered = new List<GameObject>();
        PointerEventData pointer;
        GameObject pressed, clicked, dragged;
        bool held;

        public override void Process()
        {
            HopSlashApp app = HopSlashApp.Instance;
            EventSystem events = EventSystem.current;
            if (!app || !events || Mouse.current == null) return;
            if (pointer == null) pointer = new PointerEventData(events) { button = PointerEventData.InputButton.Left, position = app.PointerPosition };
            pointer.delta = app.PointerPosition - pointer.position;
            pointer.position = app.PointerPosition;
            hits.Clear();
            events.RaycastAll(pointer, hits);
            GameObject target = hits.Count > 0 ? hits[0].gameObject : null;
            Hover(target);

            bool down = Mouse.current.leftButton.isPressed;
            if (down && !held)
            {
                pointer.pressPosition = pointer.position;
                pressed = Handler<IPointerDownHandler>(target);
                clicked = Handler<IPointerClickHandler>(target);
                dragged = Handler<IDragHandler>(target);
                if (pressed) ExecuteEvents.Execute(pressed, pointer, ExecuteEvents.pointerDownHandler);
                if (dragged) ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.beginDragHandler);
            }
            else if (down && dragged && pointer.delta != Vector2.zero) ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.dragHandler);
            else if (!down && held)
            {
                if (pressed) ExecuteEvents.Execute(pressed, pointer, ExecuteEvents.pointerUpHandler);
                // A click counts only when the release lands on the control that was pressed.
                if (clicked && clicked == Handler<IPointerClickHandler>(target)) { pointer.clickCount = 1; ExecuteEvents.Execute(clicked, pointer, ExecuteEvents.pointerClickHandler); }
                if (dragged) ExecuteEvents.Execute(dragged, pointer, ExecuteEvents.endDragHandler);
                pressed = clicked = dragged = null;
            }
            held = down;
        }

        /// <summary>
        /// Exit goes to the objects the pointer left and enter to the ones it reached, along the
        /// target's parent chain.
        /// </summary>
        void Hover(GameObject target)
        {
            var chain = new List<GameObject>();
            for (Transform t = target ? target.transform : null; t; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject old in entered) if (old && !chain.Contains(old)) ExecuteEvents.Execute(old, pointer, ExecuteEvents.pointerExitHandler);
            foreach (GameObject now in chain) if (!entered.Contains(now)) ExecuteEvents.Execute(now, pointer, ExecuteEvents.pointerEnterHandler);
            entered.Clear(); entered.AddRange(chain);
        }

        /// <summary>
        /// The nearest object from the hit upward that handles T, as events bubble to parents.
        /// </summary>
        static GameObject Handler<T>(GameObject target) where T : IEventSystemHandler
        {
            for (Transform t = target ? target.transform : null; t; t = t.parent)
                if (t.GetComponent<T>() != null) return t.gameObject;
            return null;
        }
    }
}
