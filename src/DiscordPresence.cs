/*
 * Publishes Discord Rich Presence that mirrors the game's current screen, song and multiplayer
 * lobby. Start decides once, through ShouldPublish, whether to run at all and then opens a
 * DiscordRpcTransport. Update rebuilds the activity JSON from HopSlashApp twice a second and sends
 * it only when it differs from the last accepted one, at most once every five seconds.
 * BuildActivity chooses the texts and party size, and Field cleans each text and caps its length.
 * Disabling, quitting or destroying the component disposes the transport.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace HopSlash
{
    [DisallowMultipleComponent]
    public sealed partial class DiscordPresence : MonoBehaviour
    {
        internal const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
        /// <summary>
        /// The user's own Discord application id, from HOPSLASH_DISCORD_APPLICATION_ID; without it
        /// the placeholder stays, which the transport refuses.
        /// </summary>
        internal static string ConfiguredApplicationId =>
            Environment.GetEnvironmentVariable("HOPSLASH_DISCORD_APPLICATION_ID") is string id && id.Length > 0 ? id : ApplicationId;
        /// <summary>
        /// Key of the large image asset shown beside the activity.
        /// </summary>
        internal const string ImageKey = "hopslash_logo";

        HopSlashApp app;
        /// <summary>
        /// Deadlines in seconds of realtimeSinceStartup, so they keep running while game time is
        /// paused.
        /// </summary>
        double nextCheck, nextPublish;
        /// <summary>
        /// pending is the newest serialized activity and published is the last one the transport
        /// accepted. Comparing the two strings stops identical activity from being sent again.
        /// </summary>
        string pending, published;
        bool announced;

        internal DiscordRpcTransport Transport { get; private set; }
        internal string LastActivityJson { get; private set; }

        void Start()
        {
            if (!ShouldPublish(Application.isEditor, DiscordRpcTransport.IsSupported,
                VerificationRunner.Active, Environment.GetCommandLineArgs()))
            {
                enabled = false;
                return;
            }
            app = GetComponent<HopSlashApp>();
            if (!app) { enabled = false; return; }
            // The current process id goes to the transport together with the application id.
            Transport = new DiscordRpcTransport(ConfiguredApplicationId, System.Diagnostics.Process.GetCurrentProcess().Id);
            Refresh();
        }

        void Update()
        {
            if (Transport == null || !app) return;
            double now = Time.realtimeSinceStartupAsDouble;
            if (now >= nextCheck)
            {
                nextCheck = now + 0.5;
                Refresh();
            }
            // A refused SetActivity leaves published and nextPublish unchanged, so the send is
            // retried next frame rather than after five seconds.
            if (now >= nextPublish && pending != published && Transport.SetActivity(pending))
            {
                published = pending;
                nextPublish = now + 5;
            }
            // Logs once, the first time the transport reports that Discord acknowledged an
            // activity.
            if (!announced && Transport.ActivityAcknowledgements > 0)
            {
                announced = true;
                Debug.Log("HopSlash Discord Rich Presence connected.");
            }
        }

        void Refresh()
        {
            // Counts as multiplayer during a multiplayer run, on the multiplayer screen, or
            // whenever a lobby exists.
            bool multiplayer = app.IsMultiplayerRun || app.ScreenState == GameScreen.Multiplayer ||
                               app.Multi?.Lobby != null;
            var lobby = app.Multi?.Lobby;
            pending = BuildActivity(app.ScreenState, app.Selected?.title, app.Selected?.artist,
                app.Difficulty, multiplayer, app.MultiplayerSpectating, app.Failed,
                ModRules.Has(app.RunMods, PlayMods.AutoPlay), lobby?.members?.Count ?? 0,
                lobby != null ? lobby.playerLimit : 0, app.Multi?.Page ?? default(MultiPage))
                .ToString(Newtonsoft.Json.Formatting.None);
            LastActivityJson = pending;
        }

        /// <summary>
        /// Never publishes in the editor or where the transport is unsupported. The explicit
        /// presence-verification argument wins even during a verification run. Other verification
        /// runs, and report, probe or smoke arguments, suppress publishing.
        /// </summary>
        internal static bool ShouldPublish(bool editor, bool supported, bool verification, params string[] arguments)
        {
            if (editor || !supported) return false;
            arguments ??= Array.Empty<string>();
            if (arguments.Contains("--verify-discord-presence")) return true;
            // A single-process editor test inherits the application without the player's command
            // line. Those tests are not release verification and must not write to a real player's
            // Discord profile while validating RunBuilder/Settings behavior.
            return !verification && !arguments.Any(value =>
                value != null && (value.StartsWith("--verify-", StringComparison.Ordinal) ||
                value.StartsWith("--startup-report=", StringComparison.Ordinal) ||
                value.StartsWith("--selection-report=", StringComparison.Ordinal) ||
                value == "--startup-probe" || value == "--release-smoke"));
        }

        internal static JObject BuildActivity(GameScreen screen, string title, string artist,
            int difficulty, bool multiplayer, bool watching, bool failed, bool autoPlay,
            int members = 0, int capacity = 0, MultiPage page = MultiPage.Profile)
        {
            string playMode = multiplayer ? "マルチプレイ" : "ソロプレイ";
            string details, state;
            if (screen == GameScreen.Playing || screen == GameScreen.Paused ||
                screen == GameScreen.Failing || screen == GameScreen.Results)
            {
                details = string.IsNullOrWhiteSpace(title) ? "HopSlash" :
                    string.IsNullOrWhiteSpace(artist) ? title : title + " — " + artist;
                string action = screen == GameScreen.Failing ? "失敗" :
                    screen == GameScreen.Results ? (failed ? "FAILED" : "リザルト") :
                    screen == GameScreen.Paused ? (multiplayer ? "メニュー表示中" : "一時停止中") :
                    watching ? "観戦中" : (autoPlay ? "オートプレイ" : "プレイ中");
                // The difficulty index is clamped into ChartGenerator.Names, so −1 reads entry 0
                // and 9 reads entry 7.
                state = playMode + " / " + ChartGenerator.Names[Mathf.Clamp(difficulty, 0, 7)] + " / " + action;
            }
            else if (screen == GameScreen.Multiplayer)
            {
                details = "マルチプレイ";
                // Any lobby members mean the player is waiting in a room, whatever page is open.
                state = members > 0 ? "ロビーで待機中" : page switch
                {
                    MultiPage.Host => "部屋を作成中",
                    MultiPage.Rooms => "部屋を選択中",
                    MultiPage.MapPicker => "マップ追加中",
                    _ => "プロフィール設定中",
                };
            }
            else
            {
                details = screen switch
                {
                    GameScreen.Loading => "読み込み中",
                    GameScreen.Create => "マップ作成中",
                    GameScreen.Library => "マップ選択中",
                    _ => "ホーム",
                };
                state = multiplayer ? "マルチプレイ" : "HopSlash";
            }

            var activity = new JObject
            {
                ["name"] = "HopSlash",
                ["type"] = 0, // Player. Discord renders this exactly as “Playing HopSlash”.
                ["status_display_type"] = 0, // Name, not hidden details/state.
                ["details"] = Field(details),
                ["state"] = Field(state),
                ["assets"] = new JObject { ["large_image"] = ImageKey, ["large_text"] = "HopSlash" },
                ["instance"] = false,
            };
            // Party size is [members, room size]. A capacity of 0 counts as 64, the room size
            // never drops below the member count, and both values stay within 1–64. So 3 members
            // with no capacity give [3, 64], 5 with capacity 4 give [5, 5], and 70 give [64, 64].
            if (multiplayer && members > 0)
                activity["party"] = new JObject
                {
                    ["size"] = new JArray(Mathf.Clamp(members, 1, 64),
                        Mathf.Clamp(Mathf.Max(members, capacity == 0 ? 64 : capacity), 1, 64)),
                };
            return activity;
        }

        /// <summary>
        /// Activity text: control characters become spaces, blank text falls back to "HopSlash",
        /// and the rest is cut at whole characters to Discord's 128 UTF-8 bytes.
        /// </summary>
        internal static string Field(string value)
        {
            // Each control character becomes one space before trimming, so "a\nb" turns into "a
            // b".
            var text = new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            if (text.Length == 0) return "HopSlash";
            var field = new System.Text.StringBuilder();
            int bytes = 0;
            for (int i = 0; i < text.Length;)
            {
                // A lone surrogate becomes U+FFFD, so the field always encodes as valid UTF-8.
                System.Text.Rune.DecodeFromUtf16(text.AsSpan(i), out var rune, out int used);
                // Stops before the first character that would cross 128 bytes. With 3-byte kana,
                // 42 fit in 126 bytes and the 43rd would make 129.
                if (bytes + rune.Utf8SequenceLength > 128) break;
                bytes += rune.Utf8SequenceLength; i += used;
                field.Append(rune.ToString());
            }
            return field.ToString();
        }

        void OnDisable() => StopPresence();
        void OnApplicationQuit() => StopPresence();
        void OnDestroy() => StopPresence();

        /// <summary>
        /// Called from several lifecycle events. Nulling the transport makes every call after the
        /// first do nothing.
        /// </summary>
        void StopPresence()
        {
            Transport?.Dispose();
            Transport = null;
        }
    }
}
