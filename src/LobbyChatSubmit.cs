/*
 * Submits lobby chat from an InputField on Return while keeping the field focused, and ignores a
 * Return that ends IME text composition. The field's onSubmit drives Submit, while the current
 * keyboard's composition and text-input events set composing and imeFrame, which Submit checks
 * before sending. submitFrame limits sending to once per frame, and RestoreFocus reactivates the
 * field a frame later. Update rebinds when Keyboard.current changes, and OnDisable removes the
 * listeners and stops pending coroutines.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace HopSlash
{
    [RequireComponent(typeof(InputField))]
    public sealed class LobbyChatSubmit : MonoBehaviour, IDeselectHandler, IUpdateSelectedHandler, IMoveHandler
    {
        public Action submit;
        public Func<bool> canSubmit;
        InputField field;
        Keyboard keyboard;
        bool composing;
        /// <summary>
        /// Frame of the last composition change or commit; a Return in that same frame is treated
        /// as part of composition. -1 means none recorded.
        /// </summary>
        int imeFrame = -1;
        // Submit runs at most once per frame, even when several submit paths
        // fire for the same key press.
        int submitFrame = -1;

        void OnEnable()
        {
            field = GetComponent<InputField>();
            field.onSubmit.AddListener(Submit);
            BindKeyboard();
        }

        // Re-bind the composition listeners when another keyboard becomes the
        // current one.
        void Update()
        {
            if (keyboard != Keyboard.current)
                BindKeyboard();
        }

        void BindKeyboard()
        {
            UnbindKeyboard();
            keyboard = Keyboard.current;
            if (keyboard != null)
            {
                keyboard.onIMECompositionChange += CompositionChanged;
                keyboard.onTextInput += TextCommitted;
            }
        }

        void UnbindKeyboard()
        {
            if (keyboard != null)
            {
                keyboard.onIMECompositionChange -= CompositionChanged;
                keyboard.onTextInput -= TextCommitted;
            }
            keyboard = null;
            composing = false;
        }

        void CompositionChanged(UnityEngine.InputSystem.LowLevel.IMECompositionString composition)
        {
            if (!OwnsTextFocus)
                return;
            // A non-empty composition string means composition is in progress; an empty one means
            // it has ended.
            composing = composition.Count > 0;
            imeFrame = Time.frameCount;
        }

        void TextCommitted(char character)
        {
            // Only a commit that ends an active composition is recorded; ordinary typed characters
            // leave the state alone.
            if (!OwnsTextFocus || !composing)
                return;
            composing = false;
            imeFrame = Time.frameCount;
        }

        bool OwnsTextFocus => this.field && EventSystem.current && EventSystem.current.currentSelectedGameObject == this.field.gameObject;

        public void OnUpdateSelected(BaseEventData data)
        {
            // While submitting is allowed and the field holds the selection, the event is marked
            // used and the field is reactivated if it has lost input focus.
            if (!OwnsTextFocus || canSubmit?.Invoke() != true)
                return;
            data.Use();
            if (!field.isFocused)
                field.ActivateInputField();
        }

        public void OnMove(AxisEventData data)
        {
            if (OwnsTextFocus && canSubmit?.Invoke() == true)
                data.Use();
        }

        public void OnDeselect(BaseEventData data)
        {
            composing = false;
            imeFrame = -1;
        }

        void Submit(string value)
        {
            // A repeated submit, or one that lands after another UI action
            // already removed the lobby UI, must not touch destroyed objects.
            if (!field || !field.isFocused || !EventSystem.current ||
                EventSystem.current.currentSelectedGameObject != field.gameObject ||
                canSubmit?.Invoke() != true)
                return;
            if (composing || imeFrame == Time.frameCount)
            {
                // The Return belonged to text composition: keep the field
                // focused and send nothing.
                StartCoroutine(RestoreFocus());
                return;
            }
            if (submitFrame == Time.frameCount)
                return;
            submitFrame = Time.frameCount;
            submit?.Invoke();
            StartCoroutine(RestoreFocus());
        }

        IEnumerator RestoreFocus()
        {
            // Wait one frame before reactivating the field.
            yield return null;
            // Checked again after the wait because the field, the permission or the selection may
            // have changed in between.
            if (field && canSubmit?.Invoke() == true &&
                EventSystem.current && EventSystem.current.currentSelectedGameObject == field.gameObject)
                field.ActivateInputField();
        }

        void OnDisable()
        {
            if (field)
                field.onSubmit.RemoveListener(Submit);
            UnbindKeyboard();
            // Drops any pending RestoreFocus so it cannot run after the component is disabled.
            StopAllCoroutines();
        }
    }
}
