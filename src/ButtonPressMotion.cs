/*
 * Animates a UI button's press, hover and filled states without changing what the button does.
 * Pointer, selection and navigation events set the down and over flags and report the input mode
 * to UiFocusInput. Each frame, Update turns those flags into three 0–1 values in unscaled time. It
 * pushes them into the attached GlassSurface (or its HistorySurface or NeonSurface form), the
 * child positions and scales, and the label colors. Start records the child positions and label
 * colors that later frames move away from and back toward.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>Tactile response for every real Button without changing its behavior.</summary>
    public class ButtonPressMotion : MonoBehaviour, IPointerDownHandler, IPointerUpHandler,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler,
        IMoveHandler, ISubmitHandler
    {
        GlassSurface surface;
        RectTransform rect;
        Button button;
        RectTransform[] children;
        /// <summary>
        /// Anchored positions of the direct children as they were in Start; the press motion always
        /// lerps from these, so repeated presses never drift.
        /// </summary>
        Vector2[] origins;
        /// <summary>
        /// amount is the press depth and moves linearly; hover and fill are eased exponentially.
        /// All three run from 0 to 1.
        /// </summary>
        float amount, hover, fill;
        bool down, over;
        public float PressAmount => amount;
        public float HoverAmount => hover;
        /// <summary>Live, authoritative mouse-or-focus discrimination for every button.</summary>
        public bool Hovered => isActiveAndEnabled && Interactable && (over || KeyboardFocused);
        public bool PointerHovered => isActiveAndEnabled && Interactable && over;
        /// <summary>The selected-button border belongs to the current controller/navigation
        /// scheme, not to whichever button was selected before the player touched the mouse.</summary>
        public bool KeyboardFocused => isActiveAndEnabled && Interactable &&
            UiFocusInput.NavigationActive && OwnsFocus;
        /// <summary>
        /// Public flag set from outside; together with a held press it drives fill, the dark filled
        /// look.
        /// </summary>
        public bool selected;   // just-moved / selected item — drawn filled
        Graphic[] labels;
        /// <summary>
        /// Each Graphic's color as found in Start, so the filled tint can blend back to it exactly.
        /// </summary>
        Color[] labelColors;

        bool Interactable => button && button.IsInteractable();
        void Awake() { button = GetComponent<Button>(); }
        /// <summary>
        /// Exponential approach that does not depend on frame rate. At rate 16 and 60 fps, each
        /// frame closes 1 − e^(−0.267) ≈ 23% of the gap. Within 0.0005 of the target it snaps to
        /// the target exactly, so the equality checks in Update stop marking vertices dirty.
        /// </summary>
        static float Ease(float current, float target, float rate) =>
            Mathf.Abs(Mathf.Lerp(current, target, 1 - Mathf.Exp(-Time.unscaledDeltaTime * rate)) - target) < 0.0005f ? target :
            Mathf.Lerp(current, target, 1 - Mathf.Exp(-Time.unscaledDeltaTime * rate));

        void Start()
        {
            rect = (RectTransform)transform; surface = GetComponent<GlassSurface>();
            children = new RectTransform[transform.childCount]; origins = new Vector2[children.Length];
            for (int i = 0; i < children.Length; i++) { children[i] = (RectTransform)transform.GetChild(i); origins[i] = children[i].anchoredPosition; }
            // GetComponentsInChildren also returns Graphics on this object itself, so the surface
            // can be among the labels; Update skips it by reference.
            labels = GetComponentsInChildren<Graphic>(); labelColors = new Color[labels.Length];
            for (int i = 0; i < labels.Length; i++) labelColors[i] = labels[i].color;
        }
        /// <summary>
        /// Only a left press on an interactable button starts the visual press. Any pointer-up
        /// clears it, whichever button was released.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { UiFocusInput.PointerUsed(); if (e.button == PointerEventData.InputButton.Left && GetComponent<Button>().IsInteractable()) down = true; }
        public void OnPointerUp(PointerEventData e) { down = false; }
        public void OnPointerEnter(PointerEventData e) { UiFocusInput.PointerMoved(e); over = true; if (GetComponent<Button>().IsInteractable()) HopSlashApp.Instance?.Hover(); }
        /// <summary>
        /// Leaving the button also drops the press, so dragging off releases the visual at once.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { UiFocusInput.PointerMoved(e); down = false; over = false; }
        public void OnSelect(BaseEventData e) => UiFocusInput.Selected(e);
        public void OnDeselect(BaseEventData e) { }
        public void OnMove(AxisEventData e) => UiFocusInput.NavigationUsed();
        public void OnSubmit(BaseEventData e) => UiFocusInput.NavigationUsed();
        bool OwnsFocus => EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject;
        void Update()
        {
            bool reduced = HopSlashApp.Instance && HopSlashApp.Instance.Settings.reducedMotion;
            // Press depth moves linearly by rate × seconds: 16/s going down and 9/s coming back,
            // or 45/s both ways with reduced motion. At 60 fps, a full press takes about 4 frames
            // and a full release about 7.
            float target = Mathf.MoveTowards(amount, down ? 1 : 0, Time.unscaledDeltaTime * (reduced ? 45 : (down ? 16 : 9)));
            hover = Ease(hover, button.IsInteractable() && Hovered ? 1 : 0, reduced ? 60 : 16);
            fill = Ease(fill, button.IsInteractable() && (selected || down) ? 1 : 0, 22);
            // History cards only take hover. Returning here skips press depth and child motion
            // entirely.
            if (surface is HistorySurface history) { if (history.hover != hover) { history.hover = hover; history.SetVerticesDirty(); } return; }
            if (surface is NeonSurface neon)
            {
                if (neon.emphasis != fill || neon.hover != hover) { neon.emphasis = fill; neon.hover = hover; neon.SetVerticesDirty(); }
                // Text, symbol and home-icon labels blend toward a near-black tint as fill rises.
                // Each keeps its current alpha, so fades driven elsewhere survive.
                for (int i = 0; i < labels.Length; i++)
                    if (labels[i] && labels[i] != surface && (labels[i] is Text || labels[i] is SymbolGraphic || labels[i] is HomeIcon))
                    { var c = Color.Lerp(labelColors[i], new Color(0.025f, 0.035f, 0.055f), fill); c.a = labels[i].color.a; if (labels[i].color != c) labels[i].color = c; }
            }
            // While the press depth is steady, nothing below needs redoing.
            if (Mathf.Abs(target - amount) < 0.0001f) return;
            amount = target; surface.press = amount; surface.SetVerticesDirty();
            // Buttons that also have NavMorph or HoldToConfirm keep their children where they are.
            if (GetComponent<NavMorph>() || GetComponent<HoldToConfirm>()) return;
            // The local point half a width right and half a height down, which the children drift
            // toward. Only children whose min and max anchors match are moved. At full press they
            // shrink to 96% and move 4% of the way toward this point.
            Vector2 inward = new Vector2(rect.rect.width * 0.5f, -rect.rect.height * 0.5f);
            for (int i = 0; i < children.Length; i++)
                if (children[i] && children[i].anchorMin == children[i].anchorMax)
                { children[i].localScale = Vector3.one * (1 - 0.04f * amount); children[i].anchoredPosition = Vector2.Lerp(origins[i], inward, amount * 0.04f); }
        }
        void OnDisable()
        {
            // Clears input and hover so that a re-enabled button does not come back showing a
            // stale highlight. The surface is redrawn to match.
            down = over = false; hover = 0;
            if (surface is HistorySurface history) history.hover = 0;
            if (surface is NeonSurface neon) neon.hover = 0;
            if (surface) surface.SetVerticesDirty();
        }
    }
}
