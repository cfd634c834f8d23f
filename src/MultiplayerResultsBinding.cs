/*
 * Marks itself dirty on each MatchChanged and runs the refresh callback from Update at most once
 * every 0.1 s of unscaled time, so a burst of changes collapses into one call. A change that
 * arrives during the wait is still delivered afterward, and OnDestroy unsubscribes.
 */
using System;
using UnityEngine;
namespace HopSlash
{
    public sealed class MultiplayerResultsBinding : MonoBehaviour
    {
        private MultiplayerController controller;
        private Action refresh;
        private bool dirty;
        private float next;

        public void Initialize(MultiplayerController value, Action update)
        {
            controller = value;
            refresh = update;
            controller.MatchChanged += Changed;
        }

        private void Changed() => dirty = true;

        private void Update()
        {
            if (!dirty || Time.unscaledTime < next)
                return;
            dirty = false;
            next = Time.unscaledTime + 0.1f;
            refresh?.Invoke();
        }

        private void OnDestroy()
        {
            if (controller)
                controller.MatchChanged -= Changed;
        }
    }
}
