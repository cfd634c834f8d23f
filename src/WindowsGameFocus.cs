/*
 * Finds this process's own top-level Unity window by enumerating desktop windows, then uses it to
 * test whether the game is in the foreground, to bring it forward, or to flash its taskbar button.
 * GameWindow is the single lookup that every other member goes through, and the cached handle is
 * checked again on every read, so a destroyed or recycled handle is dropped. TryActivate works in
 * stages and returns false while a restore or show request is still pending, so callers can try
 * again later. OwnedWindowDescription lists the process's windows as text.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HopSlash
{
    internal static class WindowsGameFocus
    {
        internal static bool VerificationEnabled;
        /// <summary>
        /// Last handle found by GameWindow; zero means none. It is written from inside the
        /// EnumWindows callback.
        /// </summary>
        static IntPtr cached;

        const string UnityWindowClass = "UnityWndClass";
        const uint GwOwner = 4;
        const int ShowNormal = 5;
        const int RestoreWindow = 9;
        const uint SetWindowPosNoSize = 0x0001;
        const uint SetWindowPosNoMove = 0x0002;
        const uint SetWindowPosAsync = 0x4000;
        const uint FlashTray = 2;

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumerateWindow callback, IntPtr unused);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr window, uint command);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr window, StringBuilder name, int maximum);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y,
            int width, int height, uint flags);
        [DllImport("user32.dll")] static extern IntPtr SetActiveWindow(IntPtr window);
        [DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr window);
        [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern bool FlashWindowEx(ref FlashInfo info);

        internal static IntPtr GameWindow
        {
            get
            {
                uint self = GetCurrentProcessId();
                // Handles can be reused by another process after a window closes, so the handle
                // must still exist and still belong to this process before it is reused.
                if (cached != IntPtr.Zero && IsWindow(cached))
                {
                    GetWindowThreadProcessId(cached, out uint owner);
                    if (owner == self) return cached;
                }
                // Cleared before the search so that a failed search returns zero instead of a
                // stale handle.
                cached = IntPtr.Zero;
                EnumWindows((window, unused) =>
                {
                    GetWindowThreadProcessId(window, out uint windowProcess);
                    // Skips windows of other processes and owned windows such as dialogs; only
                    // unowned top-level windows can match.
                    if (windowProcess != self || GetWindow(window, GwOwner) != IntPtr.Zero) return true;
                    var name = new StringBuilder(64);
                    // Class names longer than 63 characters are cut short here and so never match.
                    GetClassName(window, name, name.Capacity);
                    if (name.ToString() != UnityWindowClass) return true;
                    cached = window;
                    // Returning false stops EnumWindows at the first match.
                    return false;
                }, IntPtr.Zero);
                return cached;
            }
        }

        internal static bool IsActive
        {
            // Reads GameWindow twice, and each read may enumerate the windows again if the cache
            // has become invalid.
            get { return GameWindow != IntPtr.Zero && GetForegroundWindow() == GameWindow; }
        }

        internal static string OwnedWindowDescription()
        {
            uint self = GetCurrentProcessId();
            var result = new StringBuilder();
            int count = 0;
            EnumWindows((window, unused) =>
            {
                GetWindowThreadProcessId(window, out uint windowProcess);
                if (windowProcess != self) return true;
                // The counter goes up before the check, so at most 32 windows are described and
                // the 33rd match stops the enumeration.
                if (count++ >= 32) return false;
                var name = new StringBuilder(96);
                GetClassName(window, name, name.Capacity);
                if (result.Length > 0) result.Append("; ");
                result.Append("class=").Append(name)
                    .Append(" visible=").Append(IsWindowVisible(window))
                    .Append(" minimized=").Append(IsIconic(window));
                return true;
            }, IntPtr.Zero);
            if (result.Length != 0) return result.ToString();
            return "no top-level windows belonging to this game process";
        }

        /// <summary>
        /// Returns true only when the window really ends up in the foreground. A minimized or
        /// hidden window gets an asynchronous show request and false, so a later call can finish
        /// the job once the state has changed.
        /// </summary>
        internal static bool TryActivate()
        {
            IntPtr window = GameWindow;
            if (window == IntPtr.Zero) return false;
            if (IsIconic(window))
            {
                ShowWindowAsync(window, RestoreWindow);
                return false;
            }
            if (!IsWindowVisible(window))
            {
                ShowWindowAsync(window, ShowNormal);
                return false;
            }
            // A zero insert-after handle with the no-move and no-size flags only raises the window
            // in the z-order, without waiting on its thread.
            SetWindowPos(window, IntPtr.Zero, 0, 0, 0, 0,
                SetWindowPosNoMove | SetWindowPosNoSize | SetWindowPosAsync);
            SetForegroundWindow(window);
            // The system can refuse SetForegroundWindow, so the result is checked instead of
            // assumed.
            if (GetForegroundWindow() != window) return false;
            uint targetThread = GetWindowThreadProcessId(window, out uint targetProcess);
            // SetActiveWindow and SetFocus only work on windows of the calling thread, so they are
            // called only when the window belongs to this thread.
            if (targetProcess == GetCurrentProcessId() && targetThread == GetCurrentThreadId())
            {
                SetActiveWindow(window);
                SetFocus(window);
            }
            return GetForegroundWindow() == window;
        }

        internal static void NotifyStart()
        {
            IntPtr window = GameWindow;
            // Flashes only when the game window exists and is not already in the foreground.
            if (window == IntPtr.Zero || IsActive) return;
            // The size field must hold the struct's byte size for the API. A count of 3 flashes
            // the taskbar button three times, and a timeout of 0 uses the default rate.
            var info = new FlashInfo
            {
                size = (uint)Marshal.SizeOf<FlashInfo>(),
                window = window,
                flags = FlashTray,
                count = 3,
                timeout = 0
            };
            FlashWindowEx(ref info);
        }

        /// <summary>
        /// Callback for EnumWindows: return true to go on, false to stop.
        /// </summary>
        delegate bool EnumerateWindow(IntPtr window, IntPtr unused);

        /// <summary>
        /// Field order must match the native flash-info layout that FlashWindowEx reads.
        /// </summary>
        struct FlashInfo
        {
            public uint size;
            public IntPtr window;
            public uint flags;
            public uint count;
            public uint timeout;
        }
    }
}
