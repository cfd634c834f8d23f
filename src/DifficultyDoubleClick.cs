/*
 * Turns a left double-click on a difficulty element into a delayed `play` callback. The static
 * `previous` and `clickedAt` are shared by every instance, so a click on another element replaces
 * the pending first click. A second click on the same object within 0.32 s of unscaled time sets
 * `starting` and runs `Launch`, which waits 0.09 s of real time before invoking `play`. Disabling
 * the object clears both the shared first click and its own `starting` flag.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HopSlash
{
    public sealed class DifficultyDoubleClick : MonoBehaviour, IPointerClickHandler
    {
        public System.Action play;
        bool starting;
        static DifficultyDoubleClick previous;
        static float clickedAt;

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left || starting) return;
            // Both the shared timestamp and Unity's own click count must agree, e.g. clicks at
            // 1.00 s and 1.30 s pass, but 1.00 s and 1.40 s do not.
            if (previous == this && Time.unscaledTime - clickedAt <= 0.32f
                && e.clickCount >= 2)
            {
                // Once set, `starting` ignores further clicks, and only `OnDisable` resets it.
                starting = true;
                previous = null;
                StartCoroutine(Launch());
                return;
            }
            previous = this;
            clickedAt = Time.unscaledTime;
        }

        IEnumerator Launch()
        {
            yield return new WaitForSecondsRealtime(0.09f);
            play?.Invoke();
        }

        void OnDisable()
        {
            if (previous == this) previous = null;
            starting = false;
        }
    }
}
