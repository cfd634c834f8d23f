/*
 * Slides a switch toward `value` each frame, driving the track's `emphasis` and moving the thumb
 * between x = 4 and x = 32.
 */
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class ToggleSwitch : MonoBehaviour
    {
        public bool value;
        public RectTransform thumb;
        public NeonSurface track;
        float position;
        /// <summary>
        /// Enabling snaps to the current value without animating.
        /// </summary>
        void OnEnable() => position = value ? 1 : 0;
        void Update()
        {
            // Frame-rate-independent smoothing, e.g. at 60 fps each frame closes about 28% of the
            // remaining gap.
            position = Mathf.Lerp(position, value ? 1 : 0, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 20f));
            track.emphasis = position;
            track.SetVerticesDirty();
            thumb.anchoredPosition = new Vector2(4f + position * 28f, -4f);
        }
    }
}
