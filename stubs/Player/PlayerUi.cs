// Stand-in for the Unity player's window (not the real engine): prints the UI and turns commands into input events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace HopSlashPlayer
{
    /// <summary>The Player's UI commands. `screen` walks the canvases; the input commands act as a user's hand: they
    /// feed the desktop mouse and keyboard (InputSystem state and text events), and the EventSystem's input module
    /// turns that into UI events. Each input command returns steps that the Player runs one per frame.</summary>
    public static class PlayerUi
    {
        // ---- screen ----

        /// <summary>`screen`: the visible UI (texts, buttons, fields, sliders) by hierarchy, with screen positions.</summary>
        public static void PrintScreen(TextWriter output)
        {
            Canvas.ForceUpdateCanvases();
            var lines = new List<string>();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>().Where(c => c.isActiveAndEnabled && c.isRootCanvas).OrderBy(c => c.sortingOrder))
            {
                lines.Add("[canvas " + canvas.name + "] " + Screen.width + "x" + Screen.height);
                foreach (Transform page in canvas.transform)
                {
                    int before = lines.Count;
                    Walk(page, 2, lines);
                    if (lines.Count > before) lines.Insert(before, "  == " + page.name + " ==");
                }
            }
            GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            if (selected) lines.Add("selected: " + selected.name);
            // The notes are 3D objects that a window would draw: listed with the screen point each one is nearest to,
            // its arrow (the cut direction, or "dot" for any) and distance, closest first.
            Camera camera = UnityEngine.Object.FindObjectsByType<Camera>().Where(c => c.isActiveAndEnabled && !c.targetTexture)
                .OrderByDescending(c => c.depth).FirstOrDefault();
            if (camera)
                foreach (GameObject note in UnityEngine.Object.FindObjectsByType<Transform>().Select(t => t.gameObject)
                    .Where(g => g.name == "Slash node" && g.activeInHierarchy)
                    .OrderBy(g => camera.WorldToScreenPoint(g.transform.position).z).Take(8))
                {
                    Vector3 at = camera.WorldToScreenPoint(note.transform.position);
                    Transform arrow = note.transform.Find("Direction/Arrow");
                    string mark = arrow && arrow.gameObject.activeSelf ? Number(Mathf.Repeat(note.transform.eulerAngles.z, 360)) + "°" : "dot";
                    if (at.z > 0) lines.Add("note " + mark + " " + Point(at) + " depth " + Number(at.z));
                }
            if (Cursor.lockState == CursorLockMode.Locked) lines.Add("cursor: locked (mouse DX DY moves the game's pointer)");
            else if (CurrentMouse() is Mouse mouse) lines.Add("pointer: " + Point(mouse.position.ReadValue()));
            foreach (string line in lines) output.WriteLine(line);
            output.Flush();
        }

        // Controls are printed with their label (the texts inside them); other texts on their own. Controls inside a
        // control are indented below it.
        static void Walk(Transform t, int indent, List<string> lines, bool inControl = false)
        {
            if (!t.gameObject.activeInHierarchy) return;
            bool control = IsControl(t);
            string line = control || !inControl ? Describe(t) : Picture(t);
            if (line != null)
            {
                lines.Add(new string(' ', indent) + line);
                indent += 2;
            }
            foreach (Transform child in t) Walk(child, indent, lines, inControl || control);
        }

        static string Describe(Transform t)
        {
            GameObject go = t.gameObject;
            string mark = EventSystem.current && EventSystem.current.currentSelectedGameObject == go ? "*" : "";
            if (IsControl(t))
            {
                if (!Shown(t)) return null;
                string where = " " + Point(Center(t));
                string off = go.GetComponent<Selectable>() is Selectable s && !s.IsInteractable() ? " (disabled)" : "";
                switch (go.GetComponent<Selectable>())
                {
                    case InputField field:
                        string hint = field.placeholder is Text p ? p.text : "";
                        return mark + "[field] " + Quote(field.text) + (hint.Length > 0 ? " hint " + Quote(hint) : "") + (field.isFocused ? " (typing)" : "") + off + where;
                    case Slider slider:
                        return mark + "[slider] " + go.name + " = " + Number(slider.value) + " (" + Number(slider.minValue) + ".." + Number(slider.maxValue) + ")" + off + where + Size(t);
                    case Scrollbar bar:
                        return mark + "[scrollbar] " + go.name + " = " + Number(bar.value) + off + where;
                }
                string label = Label(t);
                string kind = go.GetComponent<Button>() ? "[button] " : "[control] ";
                return mark + kind + (label.Length > 0 ? Quote(label) : go.name) + off + where + (kind == "[control] " ? Size(t) : "");
            }
            Text text = go.GetComponent<Text>();
            if (text && ShownText(text)) return Quote(text.text);
            return Picture(t);
        }

        // A picture (cover art, thumbnails, avatars): a graphic showing a texture other than the plain white one.
        static string Picture(Transform t) => t.GetComponent<Graphic>() is Graphic g && !(g is Text) && g.isActiveAndEnabled
            && g.mainTexture is Texture2D texture && texture != Texture2D.whiteTexture && Shown(t) && Alpha(g) > 0.01f
            ? "[image] " + t.name + " " + texture.width + "x" + texture.height : null;

        // Buttons, fields, sliders and anything else that takes a click or a press.
        static bool IsControl(Transform t)
        {
            if (t.GetComponent<Selectable>() is Selectable s && s.isActiveAndEnabled && !(s is Scrollbar && !s.IsInteractable())) return true;
            return t.GetComponents<MonoBehaviour>().Any(b => b.isActiveAndEnabled && (b is IPointerClickHandler || b is IPointerDownHandler) && !(b is Selectable));
        }

        static string Label(Transform control)
        {
            var parts = new List<string>();
            void Collect(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                if (t != control && IsControl(t)) return;
                Text text = t.GetComponent<Text>();
                if (text && ShownText(text)) parts.Add(text.text);
                foreach (Transform child in t) Collect(child);
            }
            Collect(control);
            return string.Join(" ", parts);
        }

        static bool ShownText(Text text) => text.isActiveAndEnabled && !string.IsNullOrWhiteSpace(text.text) && Shown(text.transform) && Alpha(text) > 0.01f;

        static float Alpha(Graphic g) => g.color.a * g.canvasRenderer.GetColor().a * GroupAlpha(g.transform);

        static float GroupAlpha(Transform t)
        {
            float alpha = 1f;
            for (; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                    if (group.isActiveAndEnabled) { alpha *= group.alpha; stop |= group.ignoreParentGroups; }
                if (stop) break;
            }
            return alpha;
        }

        // On screen, not culled by a mask and not faded out by its groups.
        static bool Shown(Transform t)
        {
            if (!(t is RectTransform rt)) return false;
            if (t.GetComponent<Graphic>() is Graphic g && g.isActiveAndEnabled && g.canvasRenderer.cull) return false;
            if (GroupAlpha(t) <= 0.01f) return false;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float xMin = corners.Min(c => c.x), xMax = corners.Max(c => c.x), yMin = corners.Min(c => c.y), yMax = corners.Max(c => c.y);
            return xMax > 0 && yMax > 0 && xMin < Screen.width && yMin < Screen.height && xMax > xMin && yMax > yMin;
        }

        static Vector2 Center(Transform t)
        {
            var rt = (RectTransform)t;
            return RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
        }

        // Where a user presses a control: its centre, or the middle of the part its RectMask2D parents leave visible.
        static Vector2 VisiblePoint(Transform t)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            Rect visible = Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
            foreach (RectMask2D mask in t.GetComponentsInParent<RectMask2D>(false))
            {
                if (!mask.isActiveAndEnabled) continue;
                mask.rectTransform.GetWorldCorners(corners);
                visible = Rect.MinMaxRect(Mathf.Max(visible.xMin, corners[0].x), Mathf.Max(visible.yMin, corners[0].y), Mathf.Min(visible.xMax, corners[2].x), Mathf.Min(visible.yMax, corners[2].y));
            }
            return visible.width > 0 && visible.height > 0 ? visible.center : Center(t);
        }

        // Width x height in screen pixels, for controls that take a position (click there after `mouse DX DY`).
        static string Size(Transform t)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            return " " + Mathf.RoundToInt(corners.Max(c => c.x) - corners.Min(c => c.x)) + "x" + Mathf.RoundToInt(corners.Max(c => c.y) - corners.Min(c => c.y));
        }

        static string Point(Vector2 p) => "@" + Mathf.RoundToInt(p.x) + "," + Mathf.RoundToInt(p.y);
        static string Number(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        static string Quote(string s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", " / ") + "\"";

        // ---- pointer ----

        /// <summary>`click TEXT` (button 0, clicks 1), `rclick TEXT` (button 1), `dclick TEXT` (clicks 2): the pointer
        /// moves onto the control labelled TEXT (its texts, else its object name) and presses there; with no TEXT it
        /// presses where the pointer is.</summary>
        public static IEnumerator Click(string label, int button, int clicks, TextWriter output)
        {
            Mouse mouse = CurrentMouse();
            if (mouse == null) { output.WriteLine("no mouse"); yield break; }
            Vector2 position = mouse.position.ReadValue();
            if (label.Length > 0)
            {
                Canvas.ForceUpdateCanvases();
                Transform target = FindControl(label);
                if (target == null) { output.WriteLine("no control labelled " + Quote(label)); yield break; }
                if (Cursor.lockState == CursorLockMode.Locked)
                {
                    output.WriteLine("the cursor is locked: move the game's pointer with mouse DX DY, then click with no label");
                    yield break;
                }
                position = VisiblePoint(target);
                string hit = TopHit(position);
                output.WriteLine((button == 1 ? "right-" : "") + (clicks == 2 ? "double-" : "") + "clicking " + target.name + " " + Point(position) +
                                 (hit != null && hit != target.name ? " (on " + hit + ")" : ""));
                Queue(mouse, position, Vector2.zero, 0);
                yield return null;
            }
            ushort bit = (ushort)(1 << button);
            for (int i = 0; i < clicks; i++)
            {
                Queue(mouse, position, Vector2.zero, (ushort)(Buttons(mouse) | bit));
                yield return null;
                Queue(mouse, position, Vector2.zero, (ushort)(Buttons(mouse) & ~bit));
                yield return null;
            }
            yield return null;
        }

        /// <summary>`mouse DX DY`: moves the pointer by that many pixels (up is positive); a locked cursor stays put and
        /// only reports the movement.</summary>
        public static IEnumerator Mouse(float dx, float dy, TextWriter output)
        {
            Mouse mouse = CurrentMouse();
            if (mouse == null) { output.WriteLine("no mouse"); yield break; }
            var delta = new Vector2(dx, dy);
            Vector2 position = mouse.position.ReadValue();
            if (Cursor.lockState != CursorLockMode.Locked)
                position = new Vector2(Mathf.Clamp(position.x + dx, 0, Screen.width - 1), Mathf.Clamp(position.y + dy, 0, Screen.height - 1));
            Queue(mouse, position, delta, Buttons(mouse));
            yield return null;
        }

        /// <summary>`wheel NOTCHES`: turns the mouse wheel where the pointer is, 120 scroll units a notch (positive = away
        /// from the user, which scrolls a list up).</summary>
        public static IEnumerator Wheel(float notches, TextWriter output)
        {
            Mouse mouse = CurrentMouse();
            if (mouse == null) { output.WriteLine("no mouse"); yield break; }
            InputSystem.QueueStateEvent(mouse, new MouseState { position = mouse.position.ReadValue(), scroll = new Vector2(0, notches * 120f), buttons = Buttons(mouse) });
            yield return null;
        }

        static ushort Buttons(Mouse mouse)
        {
            var buttons = new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton };
            int bits = 0;
            for (int i = 0; i < buttons.Length; i++) if (buttons[i].isPressed) bits |= 1 << i;
            return (ushort)bits;
        }

        static Mouse CurrentMouse()
        {
            Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null && mouse.enabled) return mouse;
            return InputSystem.devices.OfType<Mouse>().FirstOrDefault(m => m.enabled);
        }

        static void Queue(Mouse mouse, Vector2 position, Vector2 delta, ushort buttons) =>
            InputSystem.QueueStateEvent(mouse, new MouseState { position = position, delta = delta, buttons = buttons });

        static string TopHit(Vector2 position)
        {
            if (!EventSystem.current) return null;
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = position }, hits);
            return hits.Count > 0 ? hits[0].gameObject.name : null;
        }

        // The visible control whose label or name matches (exactly, then ignoring case, then as a part), else the
        // visible text that does; the topmost one when several match.
        static Transform FindControl(string label)
        {
            var controls = new List<(Transform t, string label)>();
            var texts = new List<Transform>();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>().Where(c => c.isActiveAndEnabled && c.isRootCanvas).OrderByDescending(c => c.sortingOrder))
                Collect(canvas.transform, controls, texts);
            controls.Reverse();
            texts.Reverse();
            Func<string, bool>[] tests =
            {
                s => s == label,
                s => string.Equals(s.Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase),
                s => s.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0,
            };
            foreach (Func<string, bool> test in tests)
            {
                foreach (var (t, text) in controls) if (test(text) || test(t.name)) return t;
                foreach (Transform t in texts) if (test(t.GetComponent<Text>().text)) return t;
            }
            return null;
        }

        static void Collect(Transform t, List<(Transform, string)> controls, List<Transform> texts)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (IsControl(t) && Shown(t) && !(t.GetComponent<Selectable>() is Selectable s && !s.IsInteractable()) && GroupBlocks(t) == false)
                controls.Add((t, Label(t)));
            else if (t.GetComponent<Text>() is Text text && ShownText(text)) texts.Add(t);
            foreach (Transform child in t) Collect(child, controls, texts);
        }

        static bool GroupBlocks(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                    if (group.isActiveAndEnabled && !group.blocksRaycasts) return true;
            return false;
        }

        // ---- keyboard ----

        /// <summary>`key KEY`: press and release one key (or a chord like Ctrl+O). Keys that type (letters, digits,
        /// Space, Enter, Backspace, Tab, Escape) also send their character as text input, as the OS does.</summary>
        public static IEnumerator Key(string key, TextWriter output)
        {
            if (!TryParseKeys(key, out Key[] keys)) { output.WriteLine("unknown key: " + key); yield break; }
            Keyboard keyboard = CurrentKeyboard();
            if (keyboard == null) { output.WriteLine("no keyboard"); yield break; }
            Press(keyboard, keys);
            yield return null;
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return null;
        }

        /// <summary>`hold KEY SECONDS`: keep a key (or chord) down for that long; `hold Mouse SECONDS` keeps the left
        /// mouse button down where the pointer is (e.g. after `click DELETE`, for a hold-to-confirm button).</summary>
        public static IEnumerator Hold(string key, float seconds, TextWriter output)
        {
            if (string.Equals(key, "Mouse", StringComparison.OrdinalIgnoreCase) && CurrentMouse() is Mouse mouse)
            {
                Vector2 at = mouse.position.ReadValue();
                Queue(mouse, at, Vector2.zero, (ushort)(Buttons(mouse) | 1));
                double until = Time.realtimeSinceStartupAsDouble + seconds;
                do yield return null;
                while (Time.realtimeSinceStartupAsDouble < until);
                Queue(mouse, at, Vector2.zero, (ushort)(Buttons(mouse) & ~1));
                yield return null;
                yield break;
            }
            if (!TryParseKeys(key, out Key[] keys)) { output.WriteLine("unknown key: " + key); yield break; }
            Keyboard keyboard = CurrentKeyboard();
            if (keyboard == null) { output.WriteLine("no keyboard"); yield break; }
            Press(keyboard, keys);
            double end = Time.realtimeSinceStartupAsDouble + seconds;
            do yield return null;
            while (Time.realtimeSinceStartupAsDouble < end);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            yield return null;
        }

        /// <summary>`type TEXT`: the text arrives as typed characters (text input for the focused field).</summary>
        public static IEnumerator Type(string text, TextWriter output)
        {
            Keyboard keyboard = CurrentKeyboard();
            if (keyboard == null) { output.WriteLine("no keyboard"); yield break; }
            foreach (char c in text) InputSystem.QueueTextEvent(keyboard, c);
            yield return null;
            yield return null;
        }

        static Keyboard CurrentKeyboard()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.enabled) return keyboard;
            return InputSystem.devices.OfType<Keyboard>().FirstOrDefault(k => k.enabled);
        }

        static void Press(Keyboard keyboard, Key[] keys)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
            bool shift = keys.Contains(UnityEngine.InputSystem.Key.LeftShift) || keys.Contains(UnityEngine.InputSystem.Key.RightShift);
            bool command = keys.Any(k => k == UnityEngine.InputSystem.Key.LeftCtrl || k == UnityEngine.InputSystem.Key.RightCtrl || k == UnityEngine.InputSystem.Key.LeftAlt || k == UnityEngine.InputSystem.Key.RightAlt);
            if (command) return;
            foreach (Key k in keys)
                if (TypedCharacter(k, shift) is char c) InputSystem.QueueTextEvent(keyboard, c);
        }

        static char? TypedCharacter(Key key, bool shift)
        {
            if (key >= UnityEngine.InputSystem.Key.A && key <= UnityEngine.InputSystem.Key.Z)
            {
                char c = (char)('a' + (key - UnityEngine.InputSystem.Key.A));
                return shift ? char.ToUpperInvariant(c) : c;
            }
            if (key >= UnityEngine.InputSystem.Key.Digit1 && key <= UnityEngine.InputSystem.Key.Digit9) return (char)('1' + (key - UnityEngine.InputSystem.Key.Digit1));
            switch (key)
            {
                case UnityEngine.InputSystem.Key.Digit0: return '0';
                case UnityEngine.InputSystem.Key.Space: return ' ';
                case UnityEngine.InputSystem.Key.Enter:
                case UnityEngine.InputSystem.Key.NumpadEnter: return '\r';
                case UnityEngine.InputSystem.Key.Backspace: return '\b';
                case UnityEngine.InputSystem.Key.Tab: return '\t';
                case UnityEngine.InputSystem.Key.Escape: return '\u001b';
                default: return null;
            }
        }

        static readonly Dictionary<string, Key> s_KeyNames = new Dictionary<string, Key>(StringComparer.OrdinalIgnoreCase)
        {
            ["Esc"] = UnityEngine.InputSystem.Key.Escape, ["Return"] = UnityEngine.InputSystem.Key.Enter,
            ["Ctrl"] = UnityEngine.InputSystem.Key.LeftCtrl, ["Control"] = UnityEngine.InputSystem.Key.LeftCtrl,
            ["Shift"] = UnityEngine.InputSystem.Key.LeftShift, ["Alt"] = UnityEngine.InputSystem.Key.LeftAlt,
            ["Up"] = UnityEngine.InputSystem.Key.UpArrow, ["Down"] = UnityEngine.InputSystem.Key.DownArrow,
            ["Left"] = UnityEngine.InputSystem.Key.LeftArrow, ["Right"] = UnityEngine.InputSystem.Key.RightArrow,
            ["Del"] = UnityEngine.InputSystem.Key.Delete, ["PgUp"] = UnityEngine.InputSystem.Key.PageUp, ["PgDn"] = UnityEngine.InputSystem.Key.PageDown,
            ["Menu"] = UnityEngine.InputSystem.Key.ContextMenu,
        };

        // Key names as in UnityEngine.InputSystem.Key (any case), a few common aliases and single digits; chords with '+'.
        static bool TryParseKeys(string text, out Key[] keys)
        {
            var list = new List<Key>();
            foreach (string part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (s_KeyNames.TryGetValue(part, out Key alias)) list.Add(alias);
                else if (part.Length == 1 && char.IsDigit(part[0])) list.Add(part[0] == '0' ? UnityEngine.InputSystem.Key.Digit0 : UnityEngine.InputSystem.Key.Digit1 + (part[0] - '1'));
                else if (Enum.TryParse(part, true, out Key key) && key != UnityEngine.InputSystem.Key.None && Enum.IsDefined(typeof(Key), key)) list.Add(key);
                else { keys = null; return false; }
            }
            keys = list.ToArray();
            return keys.Length > 0;
        }
    }
}
