using NativeDialogs;

namespace HopSlash
{
    /// <summary>
    /// The system's open-file dialog for the avatar picture: PNG, JPEG or WebP, which
    /// AvatarImage.PrepareBytes reads. Returns the chosen path, or null when the player cancels.
    /// </summary>
    public static class NativeImagePicker
    {
        public static string Pick() { return OpenFileDialog.Show(".png", ".jpg", ".jpeg", ".webp"); }
    }
}
