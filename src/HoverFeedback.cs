/*
 * Forwards pointer enter and exit to `UiFocusInput`. On enter it plays the app's hover feedback
 * and lights an attached `NeonSurface`, but only when there is no `Selectable` or it is
 * interactable. Exit and disable set the surface's hover back to zero.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace HopSlash
{
    public sealed class HoverFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public void OnPointerEnter(PointerEventData e)
        {
            UiFocusInput.PointerMoved(e);
            if (!TryGetComponent(out Selectable selectable) || selectable.IsInteractable())
            {
                HopSlashApp.Instance?.Hover();
                if (TryGetComponent(out NeonSurface surface)) surface.hover = 1f;
            }
        }
        public void OnPointerExit(PointerEventData e)
        {
            UiFocusInput.PointerMoved(e);
            if (TryGetComponent(out NeonSurface surface)) surface.hover = 0f;
        }
        void OnDisable()
        {
            if (TryGetComponent(out NeonSurface surface))
            {
                surface.hover = 0f;
                // The hover reset is redrawn at once, because an element disabled while hovered
                // never gets a pointer-exit event.
                surface.SetVerticesDirty();
            }
        }
    }
}
