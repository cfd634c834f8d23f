/*
 * Checks the compact lobby layout by finding live UI objects by name and comparing their geometry,
 * components and order with the lobby state in app.Multi.Lobby. Every result goes through Check
 * with a message that starts with the scenario name. VerifySlimLayout also stores the header
 * preview count per scenario in headerPreviewCounts. WaitForCreateAudio is a coroutine that waits
 * until the create screen holds an analyzed map. The remaining methods write fixed fixture files
 * into directory: tone WAVs, a gradient cover PNG, and a SongEntry that takes the cover path Cover
 * returns and analyzes its own generated samples.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.KWS;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.Logging;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.Sessions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using LogLevel = Epic.OnlineServices.Logging.LogLevel;

namespace HopSlash
{
    /// <summary>Complete visible LOCAL lobby exercise against a deterministic fixture song.</summary>
    public sealed partial class LobbyVerification : MonoBehaviour
    {
        void VerifySlimLayout(string name)
        {
            var participants = Rect("Lobby participants content");
            var lobby = app.Multi.Lobby;
            // Child names of the form "Lobby participant <id>" must match lobby.SortedMembers in
            // the same order; if the participants rect is missing, the && short-circuits and the
            // check fails.
            Check(participants && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<Transform>(participants), t => t.name), System.Linq.Enumerable.Select(lobby.SortedMembers, m => "Lobby participant " + m.id)), name + " visible participant rows keep host first and Japanese member order");
            var crowns = participants ? participants.GetComponentsInChildren<LobbyCrownGraphic>() : Array.Empty<LobbyCrownGraphic>();
            // Exactly one crown may exist, and its direct parent must be the row named after
            // lobby.ownerId.
            Check(crowns.Length == 1 && crowns[0].transform.parent.name == "Lobby participant " + lobby.ownerId, name + " only the host row has a crown");
            var queueContent = Rect("Lobby map queue content");
            // Cast<Transform> walks direct children only; the second prefix test drops thumbnails,
            // whose names also begin with "Lobby map ".
            var rows = queueContent is null ? Array.Empty<RectTransform>() : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<Transform>(queueContent), t => t.name.StartsWith("Lobby map ") && !t.name.StartsWith("Lobby map thumbnail ")), t => (RectTransform)t));
            Check(rows.Length == lobby.queue.Count && System.Linq.Enumerable.All(rows, r => r.rect.height >= 54f && r.rect.height <= 58f), name + " map banners use the compact 54–58 unit row height");
            // A thumbnail of 72×54 gives a ratio of 1.3333 and passes; 72×56 gives 1.2857 and
            // fails the 0.015 tolerance.
            Check(System.Linq.Enumerable.All(rows, r => { var t = System.Linq.Enumerable.FirstOrDefault(r.GetComponentsInChildren<LobbyRoundedGraphic>(), x => x.name.StartsWith("Lobby map thumbnail ")); return t && t.leftOnly && t.radius >= 5f && Mathf.Abs(t.rectTransform.rect.width / t.rectTransform.rect.height - 4f / 3f) < 0.015f; }), name + " thumbnails round the outer left corners and retain 4:3 artwork frames");
            // Consecutive rows must be 62 units apart within 0.1, for example y = -31 then -93;
            // zero or one row passes trivially.
            Check(rows.Length < 2 || System.Linq.Enumerable.All(System.Linq.Enumerable.Range(1, rows.Length - 1), i => Mathf.Abs(Mathf.Abs(rows[i].anchoredPosition.y - rows[i - 1].anchoredPosition.y) - 62f) < 0.1f), name + " every map has the same 62 unit pitch including UP NEXT");
            // Outlines are gathered from the whole app.UI, so any outline outside the queue also
            // counts toward the equality with queue length.
            var rainbows = app.UI.GetComponentsInChildren<LobbyNextOutlineGraphic>();
            Check(rainbows.Length == lobby.queue.Count && System.Linq.Enumerable.All(rainbows, r => r.enabled && r.color.a > 0.9f), name + " every queued map retains its GPU rainbow outline renderer");
            // The pulsing count must be 1 for a non-empty queue and 0 for an empty one, and the
            // pulsing outline's parent must be the banner of queue[0].
            Check(System.Linq.Enumerable.Count(rainbows, r => r.rhythmPulse) == (lobby.queue.Count > 0 ? 1 : 0) && System.Linq.Enumerable.All(System.Linq.Enumerable.Where(rainbows, r => r.rhythmPulse), r => r.transform.parent.name == "Lobby map " + lobby.queue[0].id), name + " only the first queued map pulses with music");
            Check(System.Linq.Enumerable.All(System.Linq.Enumerable.Where(rainbows, r => r.rhythmPulse), r => r.Visibility == 1f && !r.GetComponentInParent<LobbyQueueOutlineHover>()) && System.Linq.Enumerable.All(System.Linq.Enumerable.Where(rainbows, r => !r.rhythmPulse), r => r.GetComponentInParent<LobbyQueueOutlineHover>() != null), name + " top map is always visible while lower maps use full-banner pointer hover");
            Check(System.Linq.Enumerable.All(rows, row => row.GetComponent<LobbyRoundedGraphic>() && !row.GetComponent<NeonSurface>()), name + " queue backings draw plain rounded fills without an independent idle rim or halo");
            bool outlineFlagsOK = true;
            int sampledOutlines = 0;
            // Culled renderers are skipped; sampledOutlines > 0 later makes sure at least one mesh
            // was actually inspected.
            foreach (var outline in System.Linq.Enumerable.Where(rainbows, outline => !outline.canvasRenderer.cull))
            {
                Mesh mesh = outline.canvasRenderer.GetMesh();
                var flags = new System.Collections.Generic.List<Vector4>();
                // UV channel 2 holds the per-vertex flags; a null mesh leaves the list empty, so
                // the Count == 4 test fails.
                if (mesh) mesh.GetUVs(2, flags);
                ++sampledOutlines;
                // Every vertex of the quad must carry x = 1 when pulsing (else 0) and y equal to
                // Visibility, each within 0.001.
                outlineFlagsOK &= flags.Count == 4 && System.Linq.Enumerable.All(flags, flag => Mathf.Abs(flag.x - (outline.rhythmPulse ? 1 : 0)) < .001f && Mathf.Abs(flag.y - outline.Visibility) < .001f);
            }
            Check(outlineFlagsOK && sampledOutlines > 0, name + " rendered queue quads carry the correct per-map music pulse flag");
            // An edit button must exist exactly when the map's adder is the local user; ownership
            // of the lobby plays no part.
            Check(System.Linq.Enumerable.All(lobby.queue, map => (Control("Lobby edit map " + map.id) != null) == (map.addedById == app.Multi.LocalUserId)), name + " only the map adder receives an edit button, including when the local player is host");
            bool modsWithinLane = true, modIconsMatch = true, modsFitWithoutOverlap = true, durationCentered = true;
            foreach (var map in lobby.queue)
            {
                var banner = Rect("Lobby map " + map.id);
                var modRow = Rect("Lobby map MODS " + map.id);
                // Expected icons follow the order of ModRules.All, keeping only flags set in
                // map.mods and mapping each to the Icons entry at the same index, so SequenceEqual
                // also checks icon order.
                var expectedIcons = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ModRules.All, m => ModRules.Has(map.mods, m)), m => ModRules.Icons[System.Array.IndexOf(ModRules.All, m)]));
                var icons = modRow ? modRow.GetComponentsInChildren<SymbolGraphic>() : Array.Empty<SymbolGraphic>();
                // A missing mod row gives no icons, which matches only a map without mods; each
                // icon also needs a ModTooltip.
                modIconsMatch &= System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(icons, i => i.symbol), expectedIcons) && System.Linq.Enumerable.All(icons, i => i.GetComponent<ModTooltip>());
                if (modRow && banner)
                {
                    var modCorners = new Vector3[4]; modRow.GetWorldCorners(modCorners);
                    // World corners 0 and 2 are the lower-left and upper-right, turned into the
                    // banner's local space for comparison with banner.rect.
                    var lowerLeft = banner.InverseTransformPoint(modCorners[0]); var upperRight = banner.InverseTransformPoint(modCorners[2]);
                    // Maps the local user added reserve 40 units on the right for the edit button;
                    // others reserve 10.
                    float actionRightMargin = map.addedById == app.Multi.LocalUserId ? 40f : 10f;
                    // The mod row's right edge is expected 8 units left of the duration label, for
                    // example 292 when the duration sits at x = 300; without a duration it is the
                    // banner edge minus the margin.
                    var duration = Rect("Lobby map duration " + map.id); float modRight = duration ? duration.anchoredPosition.x - 8f : banner.rect.xMax - actionRightMargin;
                    // The lane starts at x ≥ 113, stays inside the right margin, keeps 3 units
                    // from the bottom, tops out at -3, and is vertically centered on the banner
                    // within 0.2.
                    modsWithinLane &= lowerLeft.x >= 113f && upperRight.x <= banner.rect.xMax - actionRightMargin + .2f && Mathf.Abs(upperRight.x - modRight) < .2f && lowerLeft.y >= banner.rect.yMin + 3f && upperRight.y <= -3f && Mathf.Abs((lowerLeft.y + upperRight.y) * .5f - banner.rect.center.y) < .2f;
                    var adder = Rect("Lobby map adder " + map.id);
                    // The adder's right edge must end at least 5 units before the mod row starts;
                    // a missing adder fails the check.
                    modsFitWithoutOverlap &= adder && adder.anchoredPosition.x + adder.rect.width <= lowerLeft.x - 5f;
                    if (duration) modsFitWithoutOverlap &= upperRight.x <= duration.anchoredPosition.x - 5f;
                }
                var title = Rect("Lobby map title " + map.id);
                // This fetches the same duration rect as the lookup above, here used to check the
                // title and edit layout.
                var length = Rect("Lobby map duration " + map.id);
                if (title && length)
                {
                    modsFitWithoutOverlap &= title.anchoredPosition.x + title.rect.width <= length.anchoredPosition.x - 4f;
                    // The label's visual center (anchored y plus local rect center) must match the
                    // banner center within 0.2, and its text must be right-aligned.
                    durationCentered &= banner && Mathf.Abs((length.anchoredPosition.y + length.rect.center.y) - banner.rect.center.y) < .2f && length.GetComponent<Text>().alignment == TextAnchor.MiddleRight;
                    var edit = Rect("Lobby edit map " + map.id);
                    // The gap between the duration's right edge and the edit button must be 4–8
                    // units, for example duration at 250 with width 40 and edit at 296 gives 6.
                    if (edit) durationCentered &= edit.anchoredPosition.x - (length.anchoredPosition.x + length.rect.width) is >= 4f and <= 8f;
                }
            }
            // At least one queued map must have mods, so the icon check cannot pass on a queue
            // with no mods at all.
            Check(modIconsMatch && System.Linq.Enumerable.Any(lobby.queue, m => m.mods != 0), name + " queued MODS render the existing icons and hover descriptions for the exact active flags");
            Check(modsWithinLane && modsFitWithoutOverlap, name + " MODS stay right-aligned inside compact banners without overlapping adder, title, song length or edit controls");
            Check(durationCentered, name + " song length is vertically centered immediately left of edit, with MODS preceding the length");
            var mapViewport = Rect("Lobby map queue content")?.GetComponentInParent<ScrollRect>()?.viewport;
            // The visible-row count runs only when a viewport is found and the queue has 24 or
            // more rows.
            if (mapViewport && rows.Length >= 24)
            {
                var view = new Vector3[4]; mapViewport.GetWorldCorners(view); int visible = 0;
                // A row counts only if its bottom and top corners both lie inside the viewport,
                // with 0.5 units of slack.
                foreach (var row in rows) { var c = new Vector3[4]; row.GetWorldCorners(c); if (c[0].y >= view[0].y - .5f && c[1].y <= view[1].y + .5f) ++visible; }
                Check(visible >= 5, name + " compact queue shows at least five complete banners before scrolling");
            }
            var header = Rect("Lobby header"); var textsAll = header ? header.GetComponentsInChildren<Text>() : Array.Empty<Text>();
            Check(header && Mathf.Abs(header.rect.height - 98f) < .1f && Rect("Lobby shared background"), name + " compact 98 unit header and shared three-column background are present");
            var roomText = System.Linq.Enumerable.FirstOrDefault(textsAll, t => t.name == "Lobby room name");
            // More than four vertices means the generator produced more than one glyph quad, so
            // the name is not blank or clipped.
            Check(roomText && roomText.cachedTextGenerator.vertexCount > 4 && roomText.verticalOverflow == VerticalWrapMode.Overflow, name + " Japanese lobby name generates visible glyphs at this resolution");
            // Every active Text in the whole UI is searched, not just the header.
            Check(!System.Linq.Enumerable.Any(app.UI.GetComponentsInChildren<Text>(), t => t.gameObject.activeInHierarchy && (t.text == "MULTIPLAY" || t.text == "LOBBY")), name + " redundant multiplayer page heading is absent");
            // None of the three listed start-mode strings may appear in any header text.
            Check(!System.Linq.Enumerable.Any(textsAll, t => System.Linq.Enumerable.Any(new[] { "ホストのみ", "レディチェック", "オールチェック" }, mode => t.text.Contains(mode))), name + " header omits the start-mode label");
            var previews = header ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(header.GetComponentsInChildren<RectTransform>(), t => t.name.StartsWith("Lobby header participant avatar "))) : Array.Empty<RectTransform>();
            const string prefix = "Lobby header participant avatar ";
            var previewIds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(previews, t => t.name.Substring(prefix.Length)));
            // Preview ids must equal the first N non-owner members in sorted order, for example
            // members [host, a, b, c] with two previews must give a, b; zero previews are allowed
            // only for scenarios whose name contains "long-names".
            Check((previews.Length > 0 || name.Contains("long-names")) && System.Linq.Enumerable.SequenceEqual(previewIds, System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(lobby.SortedMembers, m => m.id != lobby.ownerId), previews.Length), m => m.id)), name + " header previews exclude duplicate host and follow Japanese member order");
            // Stored per scenario name; a repeated name overwrites the earlier count.
            headerPreviewCounts[name] = previews.Length;
            var conversationBackground = Rect("Lobby chat black background")?.GetComponent<LobbyRoundedGraphic>();
            // Each color channel must stay below 0.025, the radius at least 8, and there must be
            // no NeonSurface.
            Check(conversationBackground && conversationBackground.radius >= 8f && conversationBackground.color.r < .025f && conversationBackground.color.g < .025f && conversationBackground.color.b < .025f && !conversationBackground.GetComponent<NeonSurface>(), name + " conversation background is dark and rounded without an animated frame");
            foreach (string region in new[] { "Lobby participants", "Lobby map queue", "Lobby chat" })
            {
                // Each region's scrollbar is reached through its content rect's parent ScrollRect;
                // any missing link gives null and fails the check.
                var scrollbar = Rect(region + " content")?.GetComponentInParent<ScrollRect>()?.verticalScrollbar;
                var track = scrollbar ? scrollbar.GetComponent<LobbyRoundedGraphic>() : null; var handle = scrollbar ? scrollbar.handleRect.GetComponent<LobbyRoundedGraphic>() : null;
                // The track alpha must stay below 0.65 and the handle below 0.85, and the
                // scrollbar's target graphic must be the handle itself.
                Check(track && handle && track.radius >= 3f && handle.radius >= 3f && track.color.a < .65f && handle.color.a < .85f && scrollbar.targetGraphic == handle, name + " " + region + " scrollbar has quiet rounded track and handle");
            }
            // A missing control or text gives null, which never equals either label.
            Check(Control("Lobby SPECTATE")?.GetComponentInChildren<Text>()?.text == (app.Multi.Spectating ? "観戦中" : "観戦"), name + " spectator control accurately names its current state");
        }

        /// <summary>
        /// Polls once per frame for up to 90 seconds of real time, which timeScale does not affect,
        /// then records whether the create screen became idle with an analyzed pending map, and
        /// yields one more frame.
        /// </summary>
        IEnumerator WaitForCreateAudio(string description)
        {
            float deadline = Time.realtimeSinceStartup + 90f;
            while ((app.Busy || app.ScreenState != GameScreen.Create || app.PendingMap?.analysis == null) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(!app.Busy && app.ScreenState == GameScreen.Create && app.PendingMap?.analysis != null, description);
            yield return null;
        }

        /// <summary>
        /// Writes an 8-second mono 16-bit PCM WAV at 22050 Hz: 176400 samples make 352800 data
        /// bytes, the RIFF size is 36 + 352800 = 352836, the byte rate is 44100, and the block
        /// align is 2.
        /// </summary>
        static void WriteCreateWave(string path, float frequency)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(352836);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(22050);
                writer.Write(44100);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(352800);
                for (int i = 0; i < 176400; i++)
                {
                    double time = i / 22050d;
                    // A sine at the given frequency with amplitude 0.6 and an envelope that
                    // restarts every 0.4 s; at t = 0.1 it is e^-2.7, about 0.067.
                    double sample = Math.Sin(2 * Math.PI * frequency * time) * Math.Exp(-(time % .4) * 27d) * .6;
                    writer.Write((short)(sample * 32767d));
                }
            }
        }

        string Cover()
        {
            // A 1024×768 (4:3) texture is filled with a diagonal gradient whose lerp factor
            // (x+y)/1792 runs from 0 to 1790/1792 at the far corner.
            var texture = new Texture2D(1024, 768, TextureFormat.RGB24, false);
            var pixels = new Color[1024 * 768];
            for (int y = 0; y < 768; y++)
                for (int x = 0; x < 1024; x++)
                    pixels[y * 1024 + x] = Color.Lerp(new Color(.035f, .12f, .22f), new Color(.06f, .47f, .54f), (x + y) / 1792f);
            texture.SetPixels(pixels);
            texture.Apply();
            string path = Path.Combine(directory, "fixture-cover.png");
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(texture));
            // The texture is destroyed once encoded; the PNG keeps a fixed name, so each call
            // overwrites the previous cover.
            Destroy(texture);
            return path;
        }

        SongEntry Song(string cover)
        {
            // 176400 samples make 8 seconds at 22050 Hz: a 440 Hz tone at 0.14 with an envelope
            // that resets every 11025 samples (0.5 s) and decays over 1543.5 samples, reaching
            // about e^-7.1 before each reset.
            var samples = new float[176400];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (float)(Math.Sin(i * 440 * 2 * Math.PI / 22050d) * .14 * Math.Exp(-(i % 11025) / (11025 * .14)));
            string path = Path.Combine(directory, "fixture-audio.wav");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF chunk size is 36 header bytes plus the data bytes, the same 352836 as
                // in WriteCreateWave.
                writer.Write(36 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(22050);
                writer.Write(44100);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (float sample in samples) writer.Write((short)(sample * 32767f));
            }
            // The analysis runs on the in-memory float samples as one channel at 22050 Hz rather
            // than rereading the file; difficultyMask 31 sets the low five bits.
            return new SongEntry { id = "lobby-synthetic", title = "First Light fixture", artist = "Local QA", path = path, imagePath = cover, difficultyMask = 31, analysis = ChartGenerator.Analyze(samples, 1, 22050) };
        }
    }
}
