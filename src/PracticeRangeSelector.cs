/*
 * Implements a timeline control for picking an A–B practice range within a song of known duration.
 * PracticeTimeAxis converts between seconds, a 0–1 fraction and local x inside the rect. The
 * selector turns pointer presses, drags, left/right keys and submit into calls to SetRange, which
 * normalizes the pair, stores it, redraws and optionally invokes changed. A selection is either
 * incomplete, with only A placed and start equal to end, or complete. EditingEnd records which
 * handle keys and submit act on. Initialize must run first, because it creates the overlay and
 * labels that Refresh updates.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public static class PracticeTimeAxis
    {
        public static float Span(Rect rect)
        {
            // Spans of 2 units or less give 0, and NormalizedAt then reports 0 for every x.
            return Mathf.Max(0f, rect.width - 2f);
        }

        public static float NormalizedAt(Rect rect, float x)
        {
            // With xMin −100 and width 202 the span is 200, so x = 0 maps to 0.5. Points beyond
            // either end clamp to 0 or 1.
            return Span(rect) > 0f
                ? Mathf.Clamp01((x - rect.xMin) / Span(rect))
                : 0f;
        }

        public static float Position(Rect rect, float normalized)
        {
            return rect.xMin + Mathf.Clamp01(normalized) * Span(rect);
        }

        public static float Position(Rect rect, float time, float duration)
        {
            // Duration is floored at 0.001. With a zero duration, any positive time lands at the
            // right end and 0 lands at the left.
            return Position(rect, time / Mathf.Max(0.001f, duration));
        }
    }

    public sealed class PracticeRangeSelector : Selectable,
        IBeginDragHandler, IDragHandler, IEndDragHandler, ISubmitHandler
    {
        /// <summary>
        /// Receives start, end and completeness, but only when SetRange is called with notify.
        /// </summary>
        public Action<float, float, bool> changed;
        PracticeRangeGraphic overlay;
        Text aLabel, bLabel;
        /// <summary>
        /// The time a range drag or an incomplete selection grows from. SetRange overwrites it with
        /// start, so callers that must keep it restore it afterwards.
        /// </summary>
        float anchor;
        bool rangeDrag;
        /// <summary>
        /// −1 means no handle is grabbed, 0 is A and 1 is B.
        /// </summary>
        int dragHandle = -1;

        public float Duration { get; private set; }
        public float StartTime { get; private set; }
        public float EndTime { get; private set; }
        public bool SelectionComplete { get; private set; }
        public bool HasSelection { get; private set; }
        public bool EditingEnd { get; private set; }

        public void Initialize(float duration, float start, float end,
            bool complete, Font font, bool visible = true)
        {
            // A NaN, infinite or negative duration becomes 0, and every later time clamps to it.
            Duration = IsFinite(duration) ? Mathf.Max(0f, duration) : 0f;
            targetGraphic = GetComponent<Graphic>();
            // No colour transition is used, because the overlay shows the focus and editing state.
            transition = Transition.None;
            if (targetGraphic)
            {
                targetGraphic.raycastTarget = true;
            }

            RectTransform overlayRect = new GameObject("Selected practice range",
                typeof(RectTransform)).GetComponent<RectTransform>();
            overlayRect.SetParent(transform, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = overlayRect.offsetMax = Vector2.zero;
            overlay = overlayRect.gameObject.AddComponent<PracticeRangeGraphic>();
            overlay.raycastTarget = false;
            aLabel = HandleLabel("A", font, GameUI.Mint);
            bLabel = HandleLabel("B", font, GameUI.Gold);
            SetRange(start, end, complete, visible);
        }

        Text HandleLabel(string text, Font font, Color tint)
        {
            RectTransform rect = new GameObject("Practice handle " + text,
                typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(.5f, 1f);
            rect.sizeDelta = new Vector2(23f, 18f);
            Text label = rect.gameObject.AddComponent<Text>();
            label.font = font;
            label.fontSize = 12;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = tint;
            label.text = text;
            label.raycastTarget = false;
            return label;
        }

        public static float TimeAt(float normalized, float duration)
        {
            // Times snap to tenths of a second. For example, 0.37 of 61 s gives 22.57, which
            // rounds to 22.6. Non-finite input or a duration of 0 or less yields 0.
            return IsFinite(normalized) && IsFinite(duration) && duration > 0f
                ? Mathf.Clamp(Mathf.Round(Mathf.Clamp01(normalized) * duration * 10f) / 10f, 0f, duration)
                : 0f;
        }

        public static void Normalize(float duration, ref float start, ref float end)
        {
            duration = IsFinite(duration) ? Mathf.Max(0f, duration) : 0f;
            // The steps run in order: replace non-finite ends, swap reversed ends, and widen a
            // range ending at or before 0 to end at 1 s, or at the duration if that is shorter.
            // PracticeRange.Clamp gets the last word. Example: 30 and 10 become 10 and 30.
            if (!IsFinite(start)) start = 0f;
            if (!IsFinite(end)) end = duration;
            if (start > end)
            {
                float swap = end;
                end = start;
                start = swap;
            }
            if (end <= 0f)
            {
                end = Mathf.Min(1f, duration);
            }
            PracticeRange.Clamp(duration, ref start, ref end);
        }

        static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public void SetRange(float start, float end, bool complete = true,
            bool visible = true, bool notify = false)
        {
            // Complete or hidden ranges get full normalization. An in-progress selection collapses
            // both ends onto the clamped start point.
            if (complete || !visible)
            {
                Normalize(Duration, ref start, ref end);
            }
            else
            {
                start = end = Mathf.Clamp(IsFinite(start) ? start : 0f, 0f, Duration);
            }

            StartTime = start;
            EndTime = end;
            anchor = start;
            SelectionComplete = complete;
            HasSelection = visible;
            Refresh();
            if (notify)
            {
                changed?.Invoke(StartTime, EndTime, SelectionComplete);
            }
        }

        // 1回目の指定は選択幅を開始し、2回目の指定で終端が同じ入力で反映される。
        public void ChoosePoint(float time)
        {
            // Non-finite times become 0 and are clamped into the song.
            time = Mathf.Clamp(IsFinite(time) ? time : 0f, 0f, Duration);
            // Finishing a selection keeps the first point as the anchor even when the second lies
            // before it. With anchor 40 and a click at 25, the range becomes 25–40 and EditingEnd
            // is false.
            if (HasSelection && !SelectionComplete)
            {
                float previous = anchor;
                SetRange(previous, time, true, true, true);
                anchor = previous;
                EditingEnd = time >= previous;
            }
            else
            {
                EditingEnd = false;
                SetRange(time, time, false, true, true);
            }
            // A second redraw is needed because EditingEnd changes after SetRange has already
            // refreshed.
            Refresh();
        }

        bool PointerTime(PointerEventData e, out float time, out float localX)
        {
            RectTransform rect = (RectTransform)transform;
            Vector2 local;
            // Returns false when the screen point cannot be projected onto the rect's plane, and
            // the caller ignores that event.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    rect, e.position, e.pressEventCamera, out local))
            {
                localX = local.x;
                time = TimeAt(PracticeTimeAxis.NormalizedAt(rect.rect, local.x), Duration);
                return true;
            }
            time = 0;
            localX = 0;
            return false;
        }

        public override void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }
            base.OnPointerDown(e);
            float time, localX;
            if (!PointerTime(e, out time, out localX))
            {
                return;
            }

            dragHandle = -1;
            rangeDrag = false;
            if (HasSelection && SelectionComplete)
            {
                Rect r = ((RectTransform)transform).rect;
                float xs = PracticeTimeAxis.Position(r, StartTime, Duration);
                float xe = PracticeTimeAxis.Position(r, EndTime, Duration);
                // A press grabs an existing handle if it lands within the smaller of 18 units and
                // 4.5% of the width; a 300-wide rect gives 13.5. An exact tie picks A. Any other
                // press places a point and starts a range drag.
                float nearest = Mathf.Min(18f, r.width * .045f);
                if (Mathf.Min(Mathf.Abs(localX - xs), Mathf.Abs(localX - xe)) <= nearest)
                {
                    dragHandle = Mathf.Abs(localX - xs) <= Mathf.Abs(localX - xe) ? 0 : 1;
                    EditingEnd = dragHandle == 1;
                    MoveHandle(time);
                    return;
                }
            }

            ChoosePoint(time);
            rangeDrag = true;
        }

        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || !IsInteractable())
            {
                return;
            }
            // This covers a drag that arrives without a prepared press. The range then grows from
            // the current start.
            if (dragHandle < 0 && !rangeDrag)
            {
                anchor = StartTime;
                rangeDrag = true;
            }
            OnDrag(e);
        }

        public void OnDrag(PointerEventData e)
        {
            float time, localX;
            if (e.button != PointerEventData.InputButton.Left || !IsInteractable() ||
                !PointerTime(e, out time, out localX))
            {
                return;
            }
            if (dragHandle >= 0)
            {
                MoveHandle(time);
                return;
            }
            if (rangeDrag)
            {
                // The anchor stays fixed while the range follows the pointer to either side of it.
                float previous = anchor;
                SetRange(previous, time, true, true, true);
                anchor = previous;
                EditingEnd = time >= previous;
                Refresh();
            }
        }

        public void OnEndDrag(PointerEventData e)
        {
            dragHandle = -1;
            rangeDrag = false;
        }

        void MoveHandle(float time)
        {
            // Handles stay at least 1 s apart, or the whole duration if shorter. With a range of
            // 10–50, dragging B to 10.5 stops at 11, and dragging A to 49.8 stops at 49.
            float minSpan = Mathf.Min(1f, Duration);
            float start = StartTime, end = EndTime;
            if (EditingEnd)
            {
                end = Mathf.Clamp(time, start + minSpan, Duration);
            }
            else
            {
                start = Mathf.Clamp(time, 0f, Mathf.Max(0f, end - minSpan));
            }
            SetRange(start, end, true, true, true);
        }

        public override void OnMove(AxisEventData e)
        {
            // Up and down fall through to normal Selectable navigation. Left and right move the
            // active handle by 1 s, after completing a hidden or partial selection without
            // notifying.
            if (e.moveDir != MoveDirection.Left && e.moveDir != MoveDirection.Right)
            {
                base.OnMove(e);
                return;
            }
            if (!IsInteractable())
            {
                return;
            }
            if (!HasSelection || !SelectionComplete)
            {
                SetRange(StartTime, EndTime);
            }
            MoveHandle((EditingEnd ? EndTime : StartTime) +
                (e.moveDir == MoveDirection.Left ? -1f : 1f));
            e.Use();
        }

        public void OnSubmit(BaseEventData e)
        {
            if (!IsInteractable())
            {
                return;
            }
            // Submit first completes a partial selection, then switches which handle the keys
            // move.
            if (!HasSelection || !SelectionComplete)
            {
                SetRange(StartTime, EndTime, true, true, true);
            }
            EditingEnd = !EditingEnd;
            Refresh();
            e.Use();
        }

        public override void OnSelect(BaseEventData e)
        {
            base.OnSelect(e);
            // Refreshing here keeps the focused styling in step with UI selection.
            Refresh();
        }

        public override void OnDeselect(BaseEventData e)
        {
            base.OnDeselect(e);
            Refresh();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            Refresh();
        }

        void Refresh()
        {
            if (!overlay)
            {
                return;
            }
            // The overlay works in fractions, and the floor on duration avoids dividing by zero.
            float duration = Mathf.Max(.001f, Duration);
            overlay.start = StartTime / duration;
            overlay.end = EndTime / duration;
            overlay.visible = HasSelection;
            overlay.complete = SelectionComplete;
            overlay.focused = EventSystem.current &&
                EventSystem.current.currentSelectedGameObject == gameObject;
            overlay.editingEnd = EditingEnd;
            overlay.SetVerticesDirty();
            Position(aLabel, overlay.start, HasSelection);
            // The B label appears only once the selection is complete.
            Position(bLabel, overlay.end, HasSelection && SelectionComplete);
        }

        void Position(Text label, float value, bool visible)
        {
            if (!label)
            {
                return;
            }
            label.gameObject.SetActive(visible);
            float width = ((RectTransform)transform).rect.width;
            // The label's x is measured from the rect's left edge and kept 12 units from each
            // side, so the 23-wide label stays inside the rect.
            label.rectTransform.anchoredPosition = new Vector2(
                Mathf.Clamp(PracticeTimeAxis.Position(((RectTransform)transform).rect, value) - ((RectTransform)transform).rect.xMin, 12f, Mathf.Max(12f, width - 12f)), 0f);
        }
    }

    /// <summary>
    /// Draws the selection from fractions set by the selector. A complete range gets a translucent
    /// fill and a 2-unit line along its bottom edge. Each handle is a vertical bar with a dark
    /// 22×18 tab at the top behind its letter. When the control is focused, the active handle's bar
    /// widens from 2 to 3.
    /// </summary>
    public sealed class PracticeRangeGraphic : MaskableGraphic
    {
        public float start, end;
        public bool visible, complete, focused, editingEnd;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!visible)
            {
                return;
            }
            Rect r = rectTransform.rect;
            void Quad(float x, float y, float width, float height, Color tint)
            {
                // Indices start at the current vertex count, so each quad's triangles point at its
                // own four vertices.
                int i = vh.currentVertCount;
                vh.AddVert(new Vector2(x, y), tint, Vector2.zero);
                vh.AddVert(new Vector2(x + width, y), tint, Vector2.zero);
                vh.AddVert(new Vector2(x + width, y + height), tint, Vector2.zero);
                vh.AddVert(new Vector2(x, y + height), tint, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            }
            void Handle(float x, Color tint, bool active)
            {
                float width = focused && active ? 3f : 2f;
                // The clamps keep the bars and tabs inside the rect even for handles at either
                // end.
                Quad(Mathf.Clamp(x - width / 2f, r.xMin, r.xMax - width),
                    r.yMin, width, r.height, tint);
                Quad(Mathf.Clamp(x - 11f, r.xMin, r.xMax - 22f), r.yMax - 18f, 22f, 18f,
                    new Color(.025f, .065f, .080f, .92f));
            }
            float xs = PracticeTimeAxis.Position(r, start), xe = PracticeTimeAxis.Position(r, end);
            if (complete)
            {
                Quad(xs, r.yMin, Mathf.Max(0f, xe - xs), r.height,
                    new Color(.26f, .85f, .86f, .120f));
                Quad(xs, r.yMin, Mathf.Max(0f, xe - xs), 2f,
                    new Color(.49f, .94f, .84f, .8f));
            }
            Handle(xs, GameUI.Mint, !editingEnd);
            if (complete)
            {
                Handle(xe, GameUI.Gold, editingEnd);
            }
        }
    }
}
