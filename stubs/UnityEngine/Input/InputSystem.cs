// Stand-in for Unity's Input System package (not the real engine): devices with button/axis controls, a queue of
// state events applied once per frame (InputSystem.Update), press/release edges per update, text and IME events.
// A Mouse and a Keyboard exist from the start, as on a desktop; the Player's commands feed them.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        static int s_NextId = 1;

        public InputDevice() { deviceId = s_NextId++; }

        public int deviceId { get; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;

        public virtual void MakeCurrent() { }

        internal virtual void OnRemoved() { }
        internal virtual void BeginUpdate() { }
        internal virtual void ApplyState(object state) { }
        internal virtual void ResetState() { }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        public Pointer()
        {
            position = new Vector2Control(this, "position");
            delta = new Vector2Control(this, "delta");
        }

        internal override void BeginUpdate() => delta.Set(Vector2.zero);
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;
        public static Mouse current { get { InputSystem.EnsureInitialized(); return s_Current; } }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control scroll { get; }

        public Mouse()
        {
            leftButton = new ButtonControl(this, "leftButton");
            rightButton = new ButtonControl(this, "rightButton");
            middleButton = new ButtonControl(this, "middleButton");
            scroll = new Vector2Control(this, "scroll");
        }

        ButtonControl[] buttons => new[] { leftButton, rightButton, middleButton };

        public override void MakeCurrent() { base.MakeCurrent(); s_Current = this; }

        internal override void OnRemoved() { base.OnRemoved(); if (s_Current == this) s_Current = null; }

        // The OS moves the pointer there; the position changes with the next update.
        public void WarpCursorPosition(Vector2 position)
        {
            int bits = 0;
            for (int i = 0; i < buttons.Length; i++) if (buttons[i].isPressed) bits |= 1 << i;
            InputSystem.QueueStateEvent(this, new MouseState { position = position, buttons = (ushort)bits });
        }

        // Delta and scroll are per update: they start at zero and add up the events of the update.
        internal override void BeginUpdate()
        {
            base.BeginUpdate();
            scroll.Set(Vector2.zero);
        }

        internal override void ApplyState(object state)
        {
            if (!(state is MouseState s)) throw new ArgumentException("Mouse expects a MouseState, got " + state?.GetType().Name);
            position.Set(s.position);
            delta.Set(delta.ReadValue() + s.delta);
            scroll.Set(scroll.ReadValue() + s.scroll);
            // Only bits 0 to 2 are read, whereas Unity's mouse also has forward and back buttons
            // on bits 3 and 4.
            for (int i = 0; i < buttons.Length; i++) buttons[i].Set((s.buttons & (1 << i)) != 0);
        }

        internal override void ResetState()
        {
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
            foreach (ButtonControl b in buttons) b.Reset();
        }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        public static Keyboard current { get { InputSystem.EnsureInitialized(); return s_Current; } }

        // Text typed on any keyboard (what an OS sends to the focused text field).
        internal static event Action<char> anyTextInput;

        readonly KeyControl[] m_Keys = new KeyControl[KeyboardState.KeyCount];

        public event Action<char> onTextInput;
        public event Action<IMECompositionString> onIMECompositionChange;

        public Keyboard()
        {
            for (int i = 1; i < m_Keys.Length; i++) m_Keys[i] = new KeyControl(this, (Key)i);
            ctrlKey = new ModifierControl(this, "ctrl", Key.LeftCtrl, Key.RightCtrl);
            shiftKey = new ModifierControl(this, "shift", Key.LeftShift, Key.RightShift);
        }

        public KeyControl this[Key key] => m_Keys[(int)key];
        public ButtonControl ctrlKey { get; }
        public ButtonControl shiftKey { get; }
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl oKey => this[Key.O];
        public KeyControl rKey => this[Key.R];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public ButtonControl imeSelected => this[Key.IMESelected];

        public override void MakeCurrent() => s_Current = this;

        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }

        public void OnTextInput(char character)
        {
            onTextInput?.Invoke(character);
            anyTextInput?.Invoke(character);
        }

        public void OnIMECompositionChanged(IMECompositionString compositionString) => onIMECompositionChange?.Invoke(compositionString);

        internal override void ApplyState(object state)
        {
            if (!(state is KeyboardState s)) throw new ArgumentException("Keyboard expects a KeyboardState, got " + state?.GetType().Name);
            for (int i = 1; i < m_Keys.Length; i++) m_Keys[i].Set(s.Get((Key)i));
        }

        internal override void ResetState()
        {
            for (int i = 1; i < m_Keys.Length; i++) m_Keys[i].Reset();
        }

        // Pressed while either key is; its edges follow the pair.
        sealed class ModifierControl : ButtonControl
        {
            readonly Key m_Left, m_Right;
            public ModifierControl(Keyboard keyboard, string name, Key left, Key right) : base(keyboard, name) { m_Left = left; m_Right = right; }
            Keyboard keyboard => (Keyboard)device;
            public override float ReadValue() => keyboard[m_Left].isPressed || keyboard[m_Right].isPressed ? 1f : 0f;
            public override bool wasPressedThisFrame => isPressed && (keyboard[m_Left].wasPressedThisFrame || keyboard[m_Right].wasPressedThisFrame);
            public override bool wasReleasedThisFrame => !isPressed && (keyboard[m_Left].wasReleasedThisFrame || keyboard[m_Right].wasReleasedThisFrame);
        }
    }

    public class InputSettings : ScriptableObject
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices = 0, ResetAndDisableAllDevices = 1, IgnoreFocus = 2 }
        public BackgroundBehavior backgroundBehavior = BackgroundBehavior.ResetAndDisableNonBackgroundDevices;
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static List<(InputDevice device, object state)> s_Queue = new List<(InputDevice, object)>();
        static InputSettings s_Settings;
        internal static int s_UpdateCount;

        public static event Action onAfterUpdate;

        // The desktop's own pointer and keyboard.
        static InputSystem()
        {
            AddDevice<Mouse>("Mouse");
            AddDevice<Keyboard>("Keyboard");
        }

        internal static void EnsureInitialized() { }

        public static IReadOnlyList<InputDevice> devices => s_Devices;

        public static InputSettings settings
        {
            get => s_Settings ? s_Settings : s_Settings = ScriptableObject.CreateInstance<InputSettings>();
            set => s_Settings = value ? value : throw new ArgumentNullException(nameof(value));
        }

        // A new device is added, enabled and made the current one of its kind.
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            device.name = name ?? typeof(TDevice).Name;
            device.device = device;
            device.added = true;
            s_Devices.Add(device);
            device.MakeCurrent();
            return device;
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.added) return;
            s_Devices.Remove(device);
            device.added = false;
            device.ResetState();
            device.OnRemoved();
        }

        public static void EnableDevice(InputDevice device)
        {
            if (device != null) device.enabled = true;
        }

        // A disabled device is reset and drops its events until it is enabled again.
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            if (device == null) return;
            device.enabled = false;
            device.ResetState();
        }

        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException("Cannot queue state event for device '" + device.name + "' because the device has not been added to the system");
            // The time argument is dropped, so queued events carry no timestamp here, while Unity
            // stamps each event and uses the current time when none is given.
            s_Queue.Add((device, state));
        }

        // A character typed on the keyboard (the OS's text input), delivered with the next update.
        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException("Cannot queue text event for device '" + device.name + "' because the device has not been added to the system");
            s_Queue.Add((device, character));
        }

        // One input update (start of each frame): deltas restart, queued events become device state (an event also makes
        // its device current), then onAfterUpdate runs. Without focus, events are dropped unless IgnoreFocus is set.
        public static void Update()
        {
            s_UpdateCount++;
            foreach (InputDevice device in s_Devices.ToArray()) device.BeginUpdate();
            List<(InputDevice device, object state)> queue = s_Queue;
            s_Queue = new List<(InputDevice, object)>();
            // Losing focus only drops events here, so keys and buttons keep their last state; with
            // the default setting or ResetAndDisableAllDevices, Unity instead resets and disables
            // devices when focus goes, the default sparing those that can run in the background.
            bool accept = Application.isFocused || settings.backgroundBehavior == InputSettings.BackgroundBehavior.IgnoreFocus;
            foreach (var (device, state) in queue)
            {
                if (!accept || !device.added || !device.enabled) continue;
                if (state is char c && device is Keyboard keyboard) keyboard.OnTextInput(c);
                else device.ApplyState(state);
                device.MakeCurrent();
            }
            onAfterUpdate?.Invoke();
        }
    }
}

namespace UnityEngine
{
    // The frame's input update runs before anything else in the frame.
    public static partial class PlayerLoop
    {
        static partial void InputUpdate() => InputSystem.InputSystem.Update();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Value;
        internal AxisControl(InputDevice device, string name) { this.device = device; this.name = name; }
        public override float ReadValue() => m_Value;
    }

    // Pressed at or above half way; the update in which it went down or up is kept for the ...ThisFrame edges.
    public class ButtonControl : AxisControl
    {
        int m_PressedIn = -1, m_ReleasedIn = -1;

        internal ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed => ReadValue() >= 0.5f;
        public virtual bool wasPressedThisFrame => m_PressedIn == InputSystem.s_UpdateCount;
        public virtual bool wasReleasedThisFrame => m_ReleasedIn == InputSystem.s_UpdateCount;

        internal void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            m_Value = pressed ? 1f : 0f;
            if (pressed) m_PressedIn = InputSystem.s_UpdateCount;
            else m_ReleasedIn = InputSystem.s_UpdateCount;
        }

        internal void Reset() { m_Value = 0f; m_PressedIn = m_ReleasedIn = -1; }
    }

    public class KeyControl : ButtonControl
    {
        /// <summary>
        /// Names the control with the enum's spelling, such as Space or LeftCtrl, whereas Unity
        /// names key controls in lower camel case, such as space or leftCtrl.
        /// </summary>
        internal KeyControl(Keyboard keyboard, Key key) : base(keyboard, key.ToString()) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }

        internal Vector2Control(InputDevice device, string name)
        {
            this.device = device;
            this.name = name;
            // The axes get the parent's name in front, such as position/x, whereas in Unity such a
            // control's name is just x and the longer form is its path.
            x = new AxisControl(device, name + "/x");
            y = new AxisControl(device, name + "/y");
        }

        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        internal void Set(Vector2 value) { x.m_Value = value.x; y.m_Value = value.y; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputStateTypeInfo { }

    public struct IMECompositionString : IEnumerable<char>
    {
        readonly string m_Text;
        public IMECompositionString(string characters) { m_Text = characters ?? ""; }
        public int Count => m_Text?.Length ?? 0;
        public override string ToString() => m_Text ?? "";
        public IEnumerator<char> GetEnumerator() => (m_Text ?? "").GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        // Bit 0 left, 1 right, 2 middle.
        public ushort buttons;
    }

    public struct KeyboardState : IInputStateTypeInfo
    {
        internal const int KeyCount = (int)Key.IMESelected + 1;
        ulong m_Low, m_High;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_Low = m_High = 0;
            if (pressedKeys != null) foreach (Key key in pressedKeys) Set(key, true);
        }

        public void Set(Key key, bool pressed)
        {
            int bit = (int)key;
            if (bit < 64) m_Low = pressed ? m_Low | (1UL << bit) : m_Low & ~(1UL << bit);
            else m_High = pressed ? m_High | (1UL << (bit - 64)) : m_High & ~(1UL << (bit - 64));
        }

        public bool Get(Key key) => (int)key < 64 ? (m_Low & (1UL << (int)key)) != 0 : (m_High & (1UL << ((int)key - 64))) != 0;
    }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    // Only named by a using alias in the game.
    public struct Touch { }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus,
        NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }
}
