/*
 * Changes the text of a ModTooltip on the same object and, while the pointer is over the control,
 * shows the new text in the shared tooltip at once. An unchanged value or a missing ModTooltip
 * does nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace HopSlash
{
    public sealed class LobbyStartTooltipState : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        bool hovered;
        ModTooltip tooltip;

        public void SetText(string value)
        {
            if (!tooltip)
                tooltip = GetComponent<ModTooltip>();
            if (!tooltip || tooltip.text == value)
                return;
            tooltip.text = value;
            if (hovered && HopSlashApp.Instance && HopSlashApp.Instance.UI)
                HopSlashApp.Instance.UI.ShowModTooltip(tooltip, value);
        }

        public void OnPointerEnter(PointerEventData data) => hovered = true;

        public void OnPointerExit(PointerEventData data) => hovered = false;

        void OnDisable() => hovered = false;
    }
}
