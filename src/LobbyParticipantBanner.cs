/*
 * Lobby UI helpers. Procedurally drawn graphics build their meshes in OnPopulateMesh from the
 * RectTransform's rect. Roster row behaviours handle hover, focus, scrolling a row into view and
 * opening a context menu. Small controllers cover tooltips, modal keyboard focus, dialog
 * animation, navigation layout, an icon squash, a text tint and a score count-up. Several report
 * outward through public Action fields assigned elsewhere and read settings and the shared UI
 * through HopSlashApp.Instance. The animated ones step with unscaled time, so they keep moving
 * when Time.timeScale is zero.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HopSlash
{
    // One roster row background that brightens and gains an outline on hover.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LobbyParticipantBanner : MaskableGraphic,
        IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set by pointer enter and exit. OnPopulateMesh reads it, so every change marks the
        /// vertices dirty to rebuild the mesh.
        /// </summary>
        public bool Hovered { get; private set; }

        public void OnPointerEnter(PointerEventData data)
        {
            Hovered = true;
            SetVerticesDirty();
        }

        public void OnPointerExit(PointerEventData data)
        {
            Hovered = false;
            SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            // Cleared so a row that is enabled again later starts unhovered instead of keeping an
            // old highlight.
            Hovered = false;
            base.OnDisable();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rect = rectTransform.rect;
            var baseColor = color;
            // Hover raises the fill's alpha by 0.2, capped at 1: alpha 0.5 becomes 0.7, and alpha
            // 0.9 becomes 1.
            if (Hovered)
                baseColor.a = Mathf.Min(1f, baseColor.a + 0.2f);
            // Adds one axis-aligned rectangle as four vertices and two triangles. Indices are
            // offset from the current vertex count, so it can be called repeatedly.
            void Quad(float left, float bottom, float right, float top, Color tint)
            {
                int start = vh.currentVertCount;
                vh.AddVert(new Vector2(left, bottom), tint, Vector2.zero);
                vh.AddVert(new Vector2(left, top), tint, Vector2.zero);
                vh.AddVert(new Vector2(right, top), tint, Vector2.zero);
                vh.AddVert(new Vector2(right, bottom), tint, Vector2.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start, start + 2, start + 3);
            }
            Quad(rect.xMin, rect.yMin, rect.xMax, rect.yMax, baseColor);
            if (!Hovered)
                return;
            // Hover outline drawn as four thin strips around the row.
            var outline = new Color(0.27f, 0.68f, 0.75f, 0.9f);
            const float line = 1f;
            // Left and right strips span the full height. Top and bottom strips are inset by the
            // line width, so the semi-transparent outline never covers a corner twice.
            Quad(rect.xMin, rect.yMin, rect.xMin + line, rect.yMax, outline);
            Quad(rect.xMax - line, rect.yMin, rect.xMax, rect.yMax, outline);
            Quad(rect.xMin + line, rect.yMin, rect.xMax - line, rect.yMin + line, outline);
            Quad(rect.xMin + line, rect.yMax - line, rect.xMax - line, rect.yMax, outline);
        }
    }

    // Opens a row's context menu by right click, submit, the Menu key or Shift+F10.
    public sealed class LobbyParticipantContext : Selectable, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Receives a screen position for the menu: the pointer position for a right click, or the
        /// midpoint of the row's right edge when opened from the keyboard or by submit.
        /// </summary>
        public Action<Vector2> open;
        /// <summary>
        /// Optional graphic that is enabled while the row is selected and disabled on deselect or
        /// disable.
        /// </summary>
        public Graphic focusMarker;

        public void OnPointerClick(PointerEventData data)
        {
            // Only the right button opens the menu here.
            if (data.button == PointerEventData.InputButton.Right && IsInteractable())
                open?.Invoke(data.position);
        }

        // Show the focus marker and scroll the row into view when it gains focus.
        public override void OnSelect(BaseEventData data)
        {
            base.OnSelect(data);
            if (focusMarker)
                focusMarker.enabled = true;
            EnsureVisible();
        }

        public override void OnDeselect(BaseEventData data)
        {
            base.OnDeselect(data);
            if (focusMarker)
                focusMarker.enabled = false;
        }

        protected override void OnDisable()
        {
            if (focusMarker)
                focusMarker.enabled = false;
            base.OnDisable();
        }

        public void OnSubmit(BaseEventData data)
        {
            if (IsInteractable())
                OpenAtRow();
        }

        /// <summary>
        /// Checked every frame, but only while this row is the EventSystem's selected object, so
        /// the shortcut opens the menu for the focused row alone.
        /// </summary>
        void Update()
        {
            if (!IsInteractable() || !EventSystem.current ||
                EventSystem.current.currentSelectedGameObject != gameObject)
                return;
            var keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            if (keyboard.contextMenuKey.wasPressedThisFrame ||
                (keyboard.shiftKey.isPressed && keyboard.f10Key.wasPressedThisFrame))
            {
                OpenAtRow();
            }
        }

        void OpenAtRow()
        {
            var tr = (RectTransform)transform;
            // Right edge, vertically centred, converted from local to world space. Passing no
            // camera to the screen conversion matches a screen space overlay canvas.
            var anchor = tr.TransformPoint(new Vector3(tr.rect.xMax, tr.rect.center.y));
            open?.Invoke(RectTransformUtility.WorldToScreenPoint(null, anchor));
        }

        void EnsureVisible()
        {
            var scroll = GetComponentInParent<ScrollRect>();
            if (!scroll || !scroll.content || !scroll.viewport)
                return;
            // Row bounds expressed in the viewport's local space, so they can be compared with
            // viewport.rect.
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, transform);
            var viewport = scroll.viewport.rect;
            // Positive when the row sticks out below the viewport and negative when it sticks out
            // above. For example, viewport yMin -200 and row bottom -230 give 30, which moves the
            // content up 30 so the row's bottom meets the viewport's.
            float delta = bounds.min.y < viewport.yMin ? viewport.yMin - bounds.min.y :
                bounds.max.y > viewport.yMax ? viewport.yMax - bounds.max.y : 0f;
            // Differences under 0.1 are ignored. StopMovement cancels remaining scroll velocity so
            // it does not carry the content past the adjusted position.
            if (Mathf.Abs(delta) > 0.1f)
            {
                scroll.StopMovement();
                scroll.content.anchoredPosition += Vector2.up * delta;
            }
        }
    }

    // Reports when the context menu goes away.
    public sealed class LobbyContextLifetime : MonoBehaviour
    {
        public Action closed;
        /// <summary>
        /// Fires on every disable, including deactivation and destruction of an enabled object, so
        /// listeners hear of any way the menu goes away.
        /// </summary>
        void OnDisable() => closed?.Invoke();
    }

    // Download glyph: an arrow pointing down into an open tray, drawn as line quads.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LobbyDownloadGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rect = rectTransform.rect;
            // Draws a segment as a quad. Endpoints are fractions of the rect (0 to 1 on each
            // axis), and the quad extends half the thickness to each side along the perpendicular.
            void Line(Vector2 start, Vector2 end, float thickness)
            {
                start = new Vector2(rect.xMin + start.x * rect.width, rect.yMin + start.y * rect.height);
                end = new Vector2(rect.xMin + end.x * rect.width, rect.yMin + end.y * rect.height);
                var direction = (end - start).normalized;
                var normal = new Vector2(-direction.y, direction.x);
                normal *= thickness * 0.5f;
                int i = vh.currentVertCount;
                vh.AddVert(start - normal, color, Vector2.zero);
                vh.AddVert(start + normal, color, Vector2.zero);
                vh.AddVert(end + normal, color, Vector2.zero);
                vh.AddVert(end - normal, color, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i, i + 2, i + 3);
            }
            // Thickness is in local units, not a fraction, so the stroke stays 1.4 units wide
            // whatever the rect's size.
            const float s = 1.4f;
            Line(new Vector2(0.5f, 0.96f), new Vector2(0.5f, 0.39f), s);   // shaft
            Line(new Vector2(0.29f, 0.60f), new Vector2(0.5f, 0.39f), s);  // left head arm
            Line(new Vector2(0.5f, 0.39f), new Vector2(0.71f, 0.60f), s);  // right head arm
            Line(new Vector2(0.06f, 0.36f), new Vector2(0.06f, 0.08f), s); // tray left
            Line(new Vector2(0.06f, 0.08f), new Vector2(0.94f, 0.08f), s); // tray bottom
            Line(new Vector2(0.94f, 0.08f), new Vector2(0.94f, 0.36f), s); // tray right
        }
    }

    // Crown silhouette with a separate base bar.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LobbyCrownGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            var outline = new[]
            {
                new Vector2(0.08f, 0.31f), new Vector2(0.02f, 0.82f), new Vector2(0.31f, 0.61f),
                new Vector2(0.50f, 1.00f), new Vector2(0.69f, 0.61f), new Vector2(0.98f, 0.82f),
                new Vector2(0.92f, 0.31f)
            };
            for (int i = 0; i < outline.Length; i++)
                vh.AddVert(new Vector2(r.xMin + outline[i].x * r.width, r.yMin + outline[i].y * r.height),
                    color, Vector2.zero);
            // Fan the outline from its first point.
            for (int i = 1; i < outline.Length - 1; i++)
                vh.AddTriangle(0, i, i + 1);
            // Bar vertices are indexed after the outline's. The bar spans 10% to 90% of the width
            // and 8% to 23% of the height, below the outline's lowest points at 31%, which leaves
            // a gap.
            int b = vh.currentVertCount;
            vh.AddVert(new Vector2(r.xMin + r.width * 0.10f, r.yMin + r.height * 0.08f), color, Vector2.zero);
            vh.AddVert(new Vector2(r.xMax - r.width * 0.10f, r.yMin + r.height * 0.08f), color, Vector2.zero);
            vh.AddVert(new Vector2(r.xMax - r.width * 0.10f, r.yMin + r.height * 0.23f), color, Vector2.zero);
            vh.AddVert(new Vector2(r.xMin + r.width * 0.10f, r.yMin + r.height * 0.23f), color, Vector2.zero);
            vh.AddTriangle(b, b + 1, b + 2); vh.AddTriangle(b, b + 2, b + 3);
        }
    }

    // A filled circle over a filled half ellipse (head over shoulders) for the personal mode mark.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LobbyPersonGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            var head = new Vector2(r.center.x, r.yMin + r.height * 0.74f);
            float hr = r.width * 0.23f;
            // Vertex 0 is the head centre and rim point i sits at vertex index i+1. The first and
            // last rim points share an angle, so triangles (0, i, i+1) for i = 1 to 20 close the
            // circle in 20 slices. The radius comes from the width only, so the head stays round.
            vh.AddVert(head, color, Vector2.zero);
            const int Steps = 20;
            for (int i = 0; i <= Steps; i++)
            {
                float a = 2f * Mathf.PI * i / Steps;
                vh.AddVert(head + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * hr, color, Vector2.zero);
                if (i > 0) vh.AddTriangle(0, i, i + 1);
            }
            // The shoulders use a centre vertex plus 21 rim points over angles 0 to π, forming an
            // upper half ellipse with radii of 43% of the width and of the height, fanned the same
            // way from index shoulders.
            int shoulders = vh.currentVertCount;
            var center = new Vector2(r.center.x, r.yMin + r.height * 0.09f);
            vh.AddVert(center, color, Vector2.zero);
            for (int i = 0; i <= Steps; i++)
            {
                float a = Mathf.PI * i / Steps;
                vh.AddVert(center + new Vector2(Mathf.Cos(a) * r.width * 0.43f,
                    Mathf.Sin(a) * r.height * 0.43f), color, Vector2.zero);
                if (i > 0) vh.AddTriangle(shoulders, shoulders + i, shoulders + i + 1);
            }
        }
    }

    // Shows its text in the shared UI tooltip while the pointer is over the control.
    public sealed class ModTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string text;
        bool over;
        /// <summary>
        /// Each call passes this control to the shared UI together with the text. Update keeps the
        /// tooltip following the pointer while it is over the control.
        /// </summary>
        public void OnPointerEnter(PointerEventData e) { over = true; HopSlashApp.Instance.UI.ShowModTooltip(this, text); }
        public void OnPointerExit(PointerEventData e) { over = false; HopSlashApp.Instance.UI.HideModTooltip(this); }
        void Update() { if (over) HopSlashApp.Instance.UI.MoveModTooltip(this); }
        void OnDisable()
        {
            over = false;
            // A disabled control must not leave the shared tooltip showing.
            if (HopSlashApp.Instance && HopSlashApp.Instance.UI)
                HopSlashApp.Instance.UI.HideModTooltip(this);
        }
    }

    /// <summary>
    /// Forwards the UI submit event on this object to the assigned callback.
    /// </summary>
    public sealed class RoomSubmit : MonoBehaviour, ISubmitHandler
    {
        public System.Action submit;
        public void OnSubmit(BaseEventData e) => submit?.Invoke();
    }

    /// <summary>
    /// Handles Escape and Tab each frame for a modal, and does nothing when there is no current
    /// keyboard or EventSystem.
    /// </summary>
    public sealed class ModalFocusTrap : MonoBehaviour
    {
        public System.Action close;
        void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null || !EventSystem.current) return;
            // Escape closes the modal; Tab and Shift+Tab cycle through its
            // interactable controls.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                UiFocusInput.NavigationUsed();
                close?.Invoke();
                return;
            }
            if (!keyboard.tabKey.wasPressedThisFrame) return;
            UiFocusInput.NavigationUsed();
            // Rebuilt on every Tab from the active child Selectables in hierarchy order, keeping
            // only the interactable ones.
            var all = GetComponentsInChildren<Selectable>();
            var open = System.Array.FindAll(all, s => s.interactable);
            if (open.Length == 0) return;
            int i = System.Array.FindIndex(open, c => c.gameObject == EventSystem.current.currentSelectedGameObject);
            // Wraps in both directions. With 3 controls, Tab from index 2 gives (2+1+3)%3 = 0, and
            // Shift+Tab from 0 gives (0-1+3)%3 = 2. If nothing in the modal is selected, Tab goes
            // to index 0.
            i = (i + (keyboard.shiftKey.isPressed ? -1 : 1) + open.Length) % open.Length;
            EventSystem.current.SetSelectedGameObject(open[i].gameObject);
        }
    }

    // Fades and scales a dialog in, and on a rejected action flashes the border
    // red and shakes the panel sideways.
    public sealed class RoomDialogMotion : MonoBehaviour
    {
        CanvasGroup group;
        RectTransform rect;
        Vector2 origin;
        /// <summary>
        /// rejected starts far in the past, so no flash plays until Reject is called.
        /// </summary>
        float elapsed, rejected = -10f;
        void Awake()
        {
            rect = (RectTransform)transform;
            origin = rect.anchoredPosition;
            // The CanvasGroup lets one alpha value fade the whole dialog.
            group = gameObject.AddComponent<CanvasGroup>();
        }
        public void Reject() => rejected = Time.unscaledTime;
        void Update()
        {
            bool reduced = HopSlashApp.Instance.Settings.reducedMotion;
            elapsed += Time.unscaledDeltaTime;
            // Cubic ease-out over 0.14 s. Halfway, at 0.07 s, t = 1 - 0.5³ = 0.875. Reduced motion
            // shows the dialog fully at once.
            float t = reduced ? 1f : 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / 0.14f), 3f);
            group.alpha = t;
            // Scale grows from 0.975 to 1 as t goes from 0 to 1.
            rect.localScale = Vector3.one * (0.975f + 0.025f * t);
            float age = Time.unscaledTime - rejected;
            // Relies on a NeonSurface on the same object.
            var surface = GetComponent<NeonSurface>();
            if (age < 0.65f)
            {
                surface.passive = false;
                surface.accent = new Color(1f, 0.05f, 0.12f).linear;
                // Flashes the border by toggling hover with sin(age·38), about four on/off cycles
                // over 0.65 s. With reduced motion it stays lit for the whole flash.
                surface.hover = reduced || Mathf.Sin(age * 38f) > 0f ? 1 : 0;
                surface.SetVerticesDirty();
                // Shake of up to 4 units at sin(age·82), scaled down linearly to nothing by 0.22
                // s, and skipped with reduced motion.
                rect.anchoredPosition = origin + Vector2.right *
                    (reduced ? 0f : Mathf.Sin(age * 82f) * 4f * Mathf.Clamp01(1f - age / 0.22f));
            }
            else
            {
                // Outside the flash, the surface is returned to passive and the panel to its
                // original anchored position every frame.
                surface.passive = true;
                surface.SetVerticesDirty();
                rect.anchoredPosition = origin;
            }
        }
    }

    // Rounded-rectangle shade behind a banner, fading from left to right.
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class RoomBannerShade : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rect = rectTransform.rect;
            // Colour depends only on x: alpha runs from 0.76 at the left edge down to 0.15 at the
            // right.
            Color Tint(float x) => new Color(0.014f, 0.022f, 0.045f,
                Mathf.Lerp(0.76f, 0.15f, Mathf.InverseLerp(rect.xMin, rect.xMax, x)));
            // The corner radius is at most 14 and at most 35% of the height, so a banner 30 units
            // tall gets 10.5.
            float cap = Mathf.Min(14f, rect.height * 0.35f);
            vh.AddVert(rect.center,
                Tint(rect.center.x), Vector2.zero);
            const int steps = 12;
            for (int side = 0; side < 4; side++)
                for (int step = 0; step <= steps; step++)
                {
                    // Each side is a 90° arc around an inset corner centre, with 13 points each:
                    // side 0 is top right (0 to 90°), 1 top left, 2 bottom left and 3 bottom right
                    // (270 to 360°).
                    float angle = (side * 90 + step * (90f / steps)) * Mathf.Deg2Rad;
                    var position = new Vector2(side is 0 or 3 ? rect.xMax - cap : rect.xMin + cap,
                        side < 2 ? rect.yMax - cap : rect.yMin + cap) +
                        new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * cap;
                    vh.AddVert(position, Tint(position.x), Vector2.zero);
                }
            int outer = 1;
            // Fans the 52 rim vertices from centre vertex 0. The modulo joins the last rim point
            // back to the first.
            for (int i = 0; i < 4 * (steps + 1); i++)
                vh.AddTriangle(0, outer + i, outer + (i + 1) % (4 * (steps + 1)));
        }
    }

    // Lays the section chips out left to right by their own widths and fits
    // the connection transport into the remaining space.
    public sealed class NavStrip : MonoBehaviour
    {
        /// <summary>
        /// Laid out in list order; null or destroyed entries are skipped.
        /// </summary>
        public readonly System.Collections.Generic.List<NavMorph> items = new();
        public RectTransform transport;
        void LateUpdate()
        {
            // Chips start 18 units in, each followed by a 10 unit gap. Widths 60 and 80 give
            // positions 18 and 88, with x ending at 178.
            float x = 18f;
            foreach (var item in items)
            {
                if (!item) continue;
                var rect = (RectTransform)item.transform;
                rect.anchoredPosition = new Vector2(x, -13f);
                x += rect.rect.width + 10f;
            }
            if (transport)
            {
                var own = transform as RectTransform;
                // The available width is the strip's width minus fixed reserved amounts, or 0
                // without a RectTransform. The transport starts 14 units after the last chip, and
                // its width is clamped at 0.
                float width = own != null ? own.rect.width - 81 - 120 - 120 : 0f;
                transport.anchoredPosition = new Vector2(x + 14f, -11f);
                transport.sizeDelta = new Vector2(Mathf.Max(0f, width - x - 14f), 39f);
            }
        }
    }

    // Plays a short squash on the icon when the button is clicked, combined
    // with the button's press amount.
    public sealed class IconPulse : MonoBehaviour, IPointerClickHandler
    {
        public RectTransform icon;
        float pulse;
        public void OnPointerClick(PointerEventData e) => pulse = 1f;
        void LateUpdate()
        {
            if (!icon || !HopSlashApp.Instance) return;
            // A click sets pulse to 1, and it falls to 0 over 0.25 s. sin(pulse·π) is 0 at both
            // ends and 1 at the midpoint, so the squash peaks about 0.125 s after the click.
            pulse = Mathf.MoveTowards(pulse, 0f, Time.unscaledDeltaTime / 0.25f);
            // Relies on a ButtonPressMotion on the same object.
            float press = GetComponent<ButtonPressMotion>().PressAmount;
            float recoil = HopSlashApp.Instance.Settings.reducedMotion ? 0f : Mathf.Sin(pulse * Mathf.PI);
            // Only x is scaled: full recoil narrows the icon to 0.8, and a full press takes off
            // another 0.04. Rotation and position are reset every frame.
            icon.localScale = new Vector3(1f - 0.20f * recoil - press * 0.04f, 1f, 1f);
            icon.localRotation = Quaternion.identity;
            icon.anchoredPosition = new Vector2(11f, -8f);
        }
    }

    // Tints text vertices toward the accent colour at the bottom, fading to
    // white at the top.
    public sealed class RankLetterTint : BaseMeshEffect
    {
        public Color accent;

        public override void ModifyMesh(VertexHelper vh)
        {
            var rect = ((RectTransform)transform).rect;
            UIVertex vertex = default;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);
                // The bottom colour is 36% of the way from white to accent. InverseLerp maps each
                // vertex's height into 0 to 1, so a vertex at mid-height gets the halfway blend
                // toward white.
                vertex.color = Color.Lerp(Color.Lerp(Color.white, accent, 0.36f), Color.white,
                    Mathf.InverseLerp(rect.yMin, rect.yMax, vertex.position.y));
                vh.SetUIVertex(vertex, i);
            }
        }
    }

    // Eases the displayed tally to its final value, then removes itself.
    public sealed class ResultCountUp : MonoBehaviour
    {
        long target;
        float elapsed;
        UnityEngine.UI.Text label;
        /// <summary>
        /// Sets the target and the Text that Update writes to, so Begin is expected to run before
        /// the first Update.
        /// </summary>
        public void Begin(long score) { target = score; label = GetComponent<UnityEngine.UI.Text>(); }
        void Update()
        {
            elapsed += Time.unscaledDeltaTime;
            double t = Mathf.Clamp01(elapsed / 1.25f);
            // Quartic ease-out over 1.25 s. For a score of 1000 at t = 0.5, 1000·(1 - 0.5⁴) =
            // 937.5, which Math.Round's default round-to-even makes 938. At t = 1 the exact target
            // is shown.
            long value = t >= 1 ? target : (long)System.Math.Round(target * (1 - System.Math.Pow(1 - t, 4)));
            label.text = value.ToString("N0");
            // Removes only this component once finished, leaving the final text in place.
            if (t >= 1) Destroy(this);
        }
    }
}
