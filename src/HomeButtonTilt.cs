/*
 * Gives a home button a hover lift and an optional cursor-following 3D tilt while its hit area
 * stays fixed. Awake attaches a HomeButtonPerspectiveMesh to each graphic found in the hierarchy.
 * Update eases scale and tilt toward their targets and dirties those graphics only when a value
 * changes, and each mesh effect then passes its vertices through Project. Pointer hit testing
 * keeps using the untransformed RectTransform.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class HomeButtonTilt : MonoBehaviour
    {
        // Set to true to allow cursor-driven 3D tilt on home buttons.
        // Set to false to keep only lift and scale without directional tilt.
        public bool cursorTilt = true;

        RectTransform hitRect;
        Button button;
        ButtonPressMotion motion;
        Graphic[] graphics;
        float scale = 1f;
        Vector2 tilt;

        /// <summary>Current transform-independent content scale.</summary>
        public float VisualScale => scale;
        /// <summary>Current local pitch and yaw in degrees.</summary>
        public Vector2 TiltDegrees => tilt;
        /// <summary>Current pointer hover state.</summary>
        public bool PointerHovered => motion && motion.PointerHovered;
        /// <summary>Current controller/keyboard navigation state.</summary>
        public bool KeyboardFocused => motion && motion.KeyboardFocused;
        /// <summary>Fixed transform which always represents the unprojected home button.</summary>
        public RectTransform StableHitRect => hitRect;

        void Awake()
        {
            hitRect = (RectTransform)transform;
            button = GetComponent<Button>();
            motion = GetComponent<ButtonPressMotion>();
            graphics = GetComponentsInChildren<Graphic>();
            // The graphics list is captured once here and includes this object's own graphic.
            foreach (var graphic in graphics) graphic.gameObject.AddComponent<HomeButtonPerspectiveMesh>().owner = this;
        }
        void Update()
        {
            var app = HopSlashApp.Instance;
            if (!app || !button) return;
            bool reducedMotion = app.Settings.reducedMotion;
            // The target scale is 1.055 when the button is interactable and hovered, 1.015 under
            // reduced motion, and 1 otherwise.
            float targetScale = button.IsInteractable() && motion && motion.Hovered
                ? reducedMotion ? 1.015f : 1.055f : 1f;
            Vector2 targetTilt = Vector2.zero;
            Vector2 pointer = Mouse.current != null ? Mouse.current.position.ReadValue() : app.PointerPosition;
            if (cursorTilt && PointerHovered && button.IsInteractable() && !reducedMotion &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(hitRect, pointer, null, out Vector2 local))
            {
                Rect r = hitRect.rect;
                // The pointer offset is normalised to -1..1 from the centre. The top edge (y = 1)
                // gives a pitch of -6 degrees and the right edge a yaw of +5.
                float x = Mathf.Clamp((local.x - r.center.x) / (r.width * .5f), -1f, 1f);
                float y = Mathf.Clamp((local.y - r.center.y) / (r.height * .5f), -1f, 1f);
                targetTilt = new Vector2(-y * 6f, x * 5f);
            }
            // Frame-rate independent easing. At 60 fps the blend is 1 - e^(-0.283), about 0.25 per
            // frame, and reduced motion snaps straight to the target.
            float blend = reducedMotion ? 1 : 1 - Mathf.Exp(-Time.unscaledDeltaTime * 17f);
            float nextScale = Mathf.Lerp(scale, targetScale, blend);
            Vector2 nextTilt = Vector2.Lerp(tilt, targetTilt, blend);
            if (Mathf.Abs(nextScale - targetScale) < .00005f) nextScale = targetScale;
            if ((nextTilt - targetTilt).sqrMagnitude < .00005f) nextTilt = targetTilt;
            // Skips the mesh rebuild once both values have settled.
            if (Mathf.Abs(nextScale - scale) < .000001f && (nextTilt - tilt).sqrMagnitude < .000001f) return;
            scale = nextScale; tilt = nextTilt;
            foreach (var graphic in graphics) if (graphic) graphic.SetVerticesDirty();
        }
        internal Vector3 Project(Vector3 point)
        {
            Vector2 c = hitRect.rect.center;
            Vector3 p = point - new Vector3(c.x, c.y, 0);
            p = Quaternion.Euler(tilt.x, tilt.y, 0) * (p * scale);
            // Perspective with a 900-unit distance. A point at z = 100 scales by 900/800 = 1.125
            // and one at z = -100 by 0.9, and the floor of 400 caps the factor at 2.25.
            float projection = 900f / Mathf.Max(400f, 900f - p.z);
            return new Vector3(c.x + p.x * projection, c.y + p.y * projection, point.z);
        }
        /// <summary>
        /// Resets so the button starts flat and unscaled when re-enabled.
        /// </summary>
        void OnDisable() { scale = 1; tilt = Vector2.zero; }
    }
}
