// Stand-in for Unity's asset loading of media types (not the real engine): Resources.Load turns image and audio files into textures
// and clips; shaders (never null), compute shaders and materials need no file.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class Resources
    {
        static partial void LoadMedia(Type type, string name, string file, ref Object result)
        {
            if (type == typeof(Shader)) result = Shader.Find(name);
            else if (type == typeof(ComputeShader)) result = new ComputeShader(name);
            else if (type == typeof(Material)) result = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            else if (file == null) return;
            else if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(File.ReadAllBytes(file))) result = texture;
                else Object.DestroyImmediate(texture);
            }
            else if (type == typeof(AudioClip))
            {
                try
                {
                    using (ClipReader reader = ClipReader.Open(() => File.OpenRead(file), AudioType.UNKNOWN))
                        result = new AudioClip(name, (int)reader.Frames, reader.Channels, reader.Frequency, reader.ReadAll(), null);
                }
                catch (Exception e) { Debug.LogWarning("Could not load audio clip " + file + ": " + e.Message); }
            }
        }
    }
}
