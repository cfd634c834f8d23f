/*
 * Button and callback handlers for GameUI's dialogs; each nested helper holds a back-reference to
 * the owning GameUI and writes straight into its fields. Practice setup edits draft values on the
 * UI and pushes them to the app only in Confirm, after checking the graph selection and the BPM
 * text. The results range hint and the results board mirror the selection and multiplayer scores
 * onto labels. The sync guide clamps an audio offset and writes it to settings only when closed
 * with apply. ReadAvatar polls a background byte read from a coroutine and drops the result if the
 * multiplayer screen changed meanwhile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        private sealed partial class PracticeSetup
        {
            /// <summary>
            /// Flips the draft loop flag and keeps the button's label and selected highlight in
            /// step with it.
            /// </summary>
            internal void ToggleLoop()
            {
                ui.practiceDraftLoop = !ui.practiceDraftLoop;
                loop.GetComponentInChildren<Text>().text = ui.practiceDraftLoop ? "ON" : "OFF";
                loop.GetComponent<ButtonPressMotion>().selected = ui.practiceDraftLoop;
            }

            internal void SetSpeed(float v)
            {
                // Snaps to steps of 0.05: 1.23 becomes 24.6, rounds to 25, giving 1.25.
                ui.practiceDraftSpeed = Mathf.Round(v * 20f) / 20f;
                speed.text = ui.practiceDraftSpeed.ToString("0.00") + "×";
            }

            internal void SetBpm(string v)
            {
                // Kept as raw text; parsing and range checks wait until Confirm.
                ui.practiceDraftBpm = v;
            }

            internal void ResetDraft()
            {
                // Resets to the whole song and marks the selection complete so Confirm accepts it
                // without a graph pick, then redraws the dialog.
                ui.practiceDraftStart = 0f;
                ui.practiceDraftEnd = ui.app.PlaybackEnd;
                ui.practiceGraphComplete = ui.practiceGraphHasSelection = true;
                ui.practiceDraftSpeed = 1f;
                ui.practiceDraftLoop = false;
                ui.DrawPractice();
            }

            internal void Cancel()
            {
                ui.Drop(ui.popup);
            }

            internal void Confirm(bool play)
            {
                // A range needs both points; the toast differs depending on whether point A alone
                // has been chosen.
                if (!ui.practiceGraphComplete)
                {
                    ui.Toast(ui.practiceGraphHasSelection ? "グラフの終了点Bを選んでください" : "グラフで開始点Aと終了点Bを選んでください");
                    return;
                }
                // Parses with the invariant culture so a '.' decimal works in any locale; NaN,
                // infinity and negatives are refused, while 0 passes.
                if (!float.TryParse(ui.practiceDraftBpm, NumberStyles.Float, CultureInfo.InvariantCulture, out float bpm) || float.IsNaN(bpm) || float.IsInfinity(bpm) || bpm < 0f)
                {
                    ui.Toast("BPMは0以上の数値を入力してください");
                    return;
                }
                // When opened from results, the chosen range is copied back into the results
                // selection and its selector so both screens show the same A–B.
                if (ui.practiceFromResults)
                {
                    ui.resultPracticeStart = ui.practiceDraftStart;
                    ui.resultPracticeEnd = ui.practiceDraftEnd;
                    ui.resultPracticeComplete = ui.resultPracticeHasSelection = true;
                    if (ui.resultPracticeSelector)
                        ui.resultPracticeSelector.SetRange(ui.practiceDraftStart, ui.practiceDraftEnd, true, true, true);
                }
                // Range, loop and speed are committed only after both checks pass; a failed check
                // leaves the app untouched.
                ui.app.ConfigurePractice(ui.practiceDraftStart, ui.practiceDraftEnd, ui.practiceDraftLoop);
                ui.app.PlaybackSpeed = ui.practiceDraftSpeed;
                ui.Drop(ui.popup);
                ui.app.OverrideBpm(bpm);
                if (play)
                {
                    ui.app.StartRun();
                    return;
                }
                // Saving without playing returns to the library, except when opened from results,
                // where the current screen is kept.
                if (!ui.practiceFromResults) ui.Library();
            }

            internal void Save()
            {
                Confirm(false);
            }

            internal void Play()
            {
                Confirm(true);
            }
        }

        private sealed class ResultRangeHint
        {
            public Text graphHint;
            public Button practiceButton;
            public GameUI ui;

            /// <summary>
            /// Selector callback: any change counts as a selection, and the hint and
            /// practice-button label switch between the finished A→B form and the A-only prompt.
            /// </summary>
            internal void OnRangeChanged(float start, float end, bool complete)
            {
                ui.resultPracticeStart = start;
                ui.resultPracticeEnd = end;
                ui.resultPracticeComplete = complete;
                ui.resultPracticeHasSelection = true;
                graphHint.text = complete
                    ? "A " + PracticeTime(start) + "  →  B " + PracticeTime(end) + "  /  端をドラッグして調整"
                    : "A " + PracticeTime(start) + "  /  終了点Bを選んでください";
                practiceButton.GetComponentInChildren<Text>().text = complete ? "選択区間を練習" : "ミス区間を練習";
            }
        }

        private sealed class SyncGuideControls
        {
            public AudioSyncGuide session;
            public Text value;
            public Text explanation;
            public Slider slider;
            public Button transport;
            public GameUI ui;

            internal void SetOffset(float offset)
            {
                // Offsets are whole milliseconds within ±250: at 243 ms, IncreaseTen gives 253,
                // which clamps to 250.
                session.OffsetMs = Mathf.Clamp(Mathf.Round(offset), -250f, 250f);
                // The format shows an explicit + for positive offsets and a bare 0 for none.
                value.text = session.OffsetMs.ToString("+0;-0;0") + " ms";
                explanation.text = session.OffsetMs > 0f ? "ノーツの到達を遅らせます" : session.OffsetMs < 0f ? "ノーツの到達を早めます" : "補正なし";
                // Sets the slider without firing its change listeners, so button presses don't
                // echo back through the slider's callback.
                slider?.SetValueWithoutNotify(session.OffsetMs);
            }

            internal void DecreaseTen()
            {
                SetOffset(session.OffsetMs - 10f);
            }

            internal void DecreaseOne()
            {
                SetOffset(session.OffsetMs - 1f);
            }

            internal void ResetOffset()
            {
                SetOffset(0f);
            }

            internal void IncreaseOne()
            {
                SetOffset(session.OffsetMs + 1f);
            }

            internal void IncreaseTen()
            {
                SetOffset(session.OffsetMs + 10f);
            }

            internal void TogglePreview()
            {
                session.SetPreview(!session.PreviewPlaying);
                // The label reads the session state after the toggle, so it follows whatever state
                // the preview actually reached.
                transport.GetComponentInChildren<Text>().text = session.PreviewPlaying ? "停止" : "再生";
            }

            internal void Close(bool apply)
            {
                // Ignores the call once the session is gone or not active and enabled.
                if (!session || !session.isActiveAndEnabled) return;
                if (apply)
                {
                    // Only apply copies the offset into settings; Cancel and Dismiss drop the
                    // popup and discard it.
                    ui.app.Settings.offsetMs = session.OffsetMs;
                    ui.app.ApplySettings(true);
                }
                ui.Drop(ui.popup);
                ui.syncGuide = null;
                // Rebuilds an open settings panel so it shows the possibly changed offset.
                if (ui.app.SettingsOpen) ui.RebuildSettings();
            }

            internal void Cancel()
            {
                Close(false);
            }

            internal void ApplyAndClose()
            {
                Close(true);
            }

            internal void Dismiss()
            {
                Close(false);
            }
        }

        private sealed class ResultsBoard
        {
            public RectTransform body;
            public GameUI ui;
            public Text empty;
            public float viewport;
            public Dictionary<string, (RectTransform row, Text rank, Text name, Text score, Text combo, Text accuracy, Text status)> rows;
            public float rw;

            internal void Refresh()
            {
                if (!body) return;
                // Ranking is by score, then accuracy, then combo, all descending, with member ID
                // in ordinal order as the last tiebreak so equal players keep a stable order
                // between refreshes.
                MultiplayerResult[] players = ui.app.Multi.ResultPlayers
                    .OrderByDescending(p => p.score)
                    .ThenByDescending(p => p.accuracy)
                    .ThenByDescending(p => p.combo)
                    .ThenBy(p => p.memberId, StringComparer.Ordinal)
                    .ToArray();
                empty.gameObject.SetActive(players.Length == 0);
                // Rows are 48 tall on a 53 pitch and the content never shrinks below the viewport;
                // five players need 265 units.
                body.sizeDelta = new Vector2(body.sizeDelta.x, Mathf.Max(viewport, players.Length * 53));
                for (int i = 0; i < players.Length; i++)
                {
                    MultiplayerResult player = players[i];
                    // Rows are cached by member ID and built once; later refreshes only move and
                    // relabel them, so a row follows its player when ranks change.
                    if (!rows.TryGetValue(player.memberId, out var row))
                    {
                        RectTransform rect = ui.Rect("Participant result " + player.memberId, body, 0f, i * 53, rw, 48f);
                        ui.Box(rect, 0f, 0f, rw, 48f, new Color(0.1f, 0.19f, 0.23f, 0.6f));
                        ui.Avatar(rect, player.avatarPath, 48f, 7f, 34f);
                        Text combo = ui.Label(rect, "", rw * 0.68f, 0f, rw * 0.12f, 48f, 15, White, TextAnchor.MiddleRight);
                        combo.name = "Participant maximum combo";
                        row = (rect,
                            ui.Label(rect, "", 5f, 0f, 36f, 48f, 17, White, TextAnchor.MiddleCenter),
                            ui.Label(rect, "", 94f, 0f, rw * 0.44f - 94f, 29f, 15, White, TextAnchor.MiddleLeft),
                            ui.Label(rect, "", rw * 0.46f, 0f, rw * 0.2f, 48f, 19, White, TextAnchor.MiddleRight),
                            combo,
                            ui.Label(rect, "", rw * 0.82f, 0f, rw * 0.18f - 10f, 48f, 15, White, TextAnchor.MiddleRight),
                            ui.Label(rect, "", 94f, 26f, rw * 0.44f - 94f, 20f, 10, Muted, TextAnchor.MiddleLeft));
                        // Long scores shrink from 19 down to 9 points to fit the column instead of
                        // overflowing.
                        row.score.resizeTextForBestFit = true;
                        row.score.resizeTextMinSize = 9;
                        row.score.resizeTextMaxSize = 19;
                        row.score.horizontalOverflow = HorizontalWrapMode.Wrap;
                        row.score.verticalOverflow = VerticalWrapMode.Truncate;
                        rows[player.memberId] = row;
                    }
                    row.row.anchoredPosition = new Vector2(0f, -i * 53);
                    // The local player is gold even in first place; otherwise rank 1 is green and
                    // the rest white.
                    Color tint = player.memberId == ui.app.Multi.LocalUserId ? Gold : i == 0 ? new Color(0.5f, 1f, 0.48f) : White;
                    row.rank.text = (i + 1).ToString();
                    row.rank.color = tint;
                    row.name.text = player.name;
                    row.name.color = tint;
                    row.score.text = player.score.ToString("N0");
                    row.combo.text = player.maxCombo.ToString("N0") + "×";
                    row.accuracy.text = player.accuracy.ToString("F2") + "%";
                    // Status precedence: left, then failed, then finished, else still playing.
                    row.status.text = player.left ? "退出済み" : player.failed ? "失敗" : player.finished ? "プレイ終了" : "プレイ中";
                }
            }
        }

        private IEnumerator ReadAvatar(string path)
        {
            // Each call bumps the revision, so an older read still in flight sees through Stale
            // that it was superseded and quits.
            int revision = ++avatarReadRevision;
            RectTransform screen = root;
            // Stale when the root rect was destroyed or replaced, a newer read started, or the
            // multiplayer page or screen has moved on.
            bool Stale() => !screen || screen != root || revision != avatarReadRevision || app.Multi.Page != default || app.ScreenState != GameScreen.Multiplayer;

            using (var cancel = new CancellationTokenSource())
            {
                Task<byte[]> read = AvatarImage.PrepareBytes(path, AvatarImage.ToolsDirectory(), cancel.Token);
                // Yields one frame before the first poll; after that the task is checked once per
                // frame.
                yield return null;
                while (!read.IsCompleted)
                {
                    if (Stale())
                    {
                        // Cancels the background read so it can stop early; the using block
                        // disposes the token source on exit.
                        cancel.Cancel();
                        yield break;
                    }
                    yield return null;
                }
                // Rechecks after completion, since the screen may have changed during the last
                // frame; a cancelled read ends silently.
                if (Stale() || read.IsCanceled) yield break;
                if (read.IsFaulted)
                {
                    // Read failures are reported by their innermost exception message.
                    Toast(read.Exception.GetBaseException().Message);
                    yield break;
                }
                try
                {
                    // Loading the bytes and applying the avatar run here on the main thread; any
                    // failure is shown as a toast rather than thrown out of the coroutine.
                    EditPlayerAvatar(AvatarImage.Load(read.Result));
                }
                catch (Exception e)
                {
                    Toast(e.Message);
                }
            }
        }
    }
}
