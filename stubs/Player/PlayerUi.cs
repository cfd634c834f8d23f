// Stand-in for the Unity player's window (not the real engine): prints the UI and turns commands into input events.
using System.Collections;
using System.IO;

namespace HopSlashPlayer
{
    /// <summary>The Player's UI commands. The "ui" helper fills these in with its EventSystem, InputSystem devices and
    /// canvas walk. Each input command returns steps that the Player runs one per frame (yield return null = next frame).</summary>
    public static class PlayerUi
    {
        /// <summary>`screen`: the visible UI (texts, buttons, fields, sliders, toggles) by hierarchy.</summary>
        public static void PrintScreen(TextWriter output)
        {
            output.WriteLine("not yet"); // TODO(ui)
        }

        /// <summary>`click TEXT` (button 0, clicks 1), `rclick TEXT` (button 1), `dclick TEXT` (clicks 2): pointer events on
        /// the control labelled TEXT, as the EventSystem sends them.</summary>
        public static IEnumerator Click(string label, int button, int clicks, TextWriter output)
        {
            output.WriteLine("not yet"); // TODO(ui)
            yield break;
        }

        /// <summary>`key KEY`: press and release one key.</summary>
        public static IEnumerator Key(string key, TextWriter output)
        {
            output.WriteLine("not yet"); // TODO(ui)
            yield break;
        }

        /// <summary>`hold KEY SECONDS`: keep a key down for that long.</summary>
        public static IEnumerator Hold(string key, float seconds, TextWriter output)
        {
            output.WriteLine("not yet"); // TODO(ui)
            yield break;
        }

        /// <summary>`type TEXT`: text input into the focused field.</summary>
        public static IEnumerator Type(string text, TextWriter output)
        {
            output.WriteLine("not yet"); // TODO(ui)
            yield break;
        }

        /// <summary>`mouse DX DY`: move the pointer by that many pixels.</summary>
        public static IEnumerator Mouse(float dx, float dy, TextWriter output)
        {
            output.WriteLine("not yet"); // TODO(ui)
            yield break;
        }
    }
}
