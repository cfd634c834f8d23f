// Stand-in for Unity's legacy Input class and Cursor (not the real engine): the pointer position comes from the
// Input System's current mouse; the cursor state is kept for the game to read back.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    public static class Input
    {
        public static Vector3 mousePosition => Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;
    }
}
