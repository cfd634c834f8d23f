// Stand-in for Unity's Screen and Display (not the real engine): a virtual window whose size the host sets.
namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class Screen
    {
        static int s_Width = 1920, s_Height = 1080;
        static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;

        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// Always the whole screen in this stub, while Unity reports the device's safe area, which
        /// can be smaller on screens with notches or rounded corners.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);
        public static bool fullScreen
        {
            get => s_Mode != FullScreenMode.Windowed;
            set
            {
                if (value == fullScreen) return;
                s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            }
        }
        public static FullScreenMode fullScreenMode { get => s_Mode; set => s_Mode = value; }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) s_Width = width;
            if (height > 0) s_Height = height;
            s_Mode = fullscreenMode;
        }
        public static void SetResolution(int width, int height, bool fullscreen)
            => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public class Display
    {
        public static Display main { get; } = new Display();

        /// <summary>The monitor's size; the host may set it (default 1920x1080).</summary>
        public int systemWidth { get; set; } = 1920;
        public int systemHeight { get; set; } = 1080;
    }
}
