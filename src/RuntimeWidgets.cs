using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    /// <summary>
    /// Remembers which picture path an avatar was drawn from, so a refresh redraws the avatar only
    /// when the member's picture changes.
    /// </summary>
    public sealed class RuntimeAvatar : MonoBehaviour
    {
        public string path;
    }

    /// <summary>
    /// A publish button whose label is a fixed prefix and a suffix naming what a click does: "公開"
    /// at rest and "ゲスト公開" while the pointer is over it (hovered). Only the text changes, so the
    /// button keeps its size.
    /// </summary>
    public sealed class RuntimeLabelSuffixButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string prefix = "";
        public bool hovered;

        public void OnPointerEnter(PointerEventData data) { hovered = true; Relabel(); }
        public void OnPointerExit(PointerEventData data) { hovered = false; Relabel(); }

        void Relabel()
        {
            Text label = GetComponentInChildren<Text>();
            if (label) label.text = prefix + (hovered ? "ゲスト公開" : "公開");
        }
    }
}
