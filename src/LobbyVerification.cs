/*
 * After a scene loads, an isolated run started with the --verify-lobby argument creates a
 * verification object. Check records PASS or FAIL lines and marks the run failed on any FAIL. Log
 * turns error and exception log entries into failures. Case runs a test and records whether it
 * threw. Require and Reject throw to signal a broken expectation, and Map, Model and OwnedMap
 * build fixture lobby data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HopSlash {
public sealed partial class LobbyVerification : MonoBehaviour {
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Begin() {
        if (GameStorage.Isolated && Environment.GetCommandLineArgs().Contains("--verify-lobby")) {
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated lobby verification").AddComponent<LobbyVerification>();
        }
    }
    string directory, report; bool failed; HopSlashApp app;
    readonly List<string> checks = new List<string>();
    /// <summary>
    /// The whole list is rewritten on every check, so the report stays complete if the run stops
    /// partway.
    /// </summary>
    void Check(bool ok, string description) { failed |= !ok; checks.Add((ok ? "PASS " : "FAIL ") + description); System.IO.File.WriteAllLines(report, checks); }
    void Log(string message, string stack, LogType type) { if (type == LogType.Error || type == LogType.Exception) Check(false, "runtime: " + message); }
    /// <summary>
    /// GetBaseException reports the innermost cause rather than a wrapping exception.
    /// </summary>
    void Case(string description, Action test) { try { test(); Check(true, description); } catch (Exception e) { Check(false, description + " / " + e.GetBaseException().Message); } }
    static void Require(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
    static void Reject(Action action, string text = "") {
        bool accepted = false;
        // Passes only when the action throws: an InvalidOperationException whose message contains
        // text (any message when text is empty), or an ArgumentException when no text is expected.
        // Other exception types propagate out of Reject.
        try { action(); } catch (InvalidOperationException exception) { accepted = text.Length == 0 || exception.Message.Contains(text); }
        catch (ArgumentException) { accepted = text.Length == 0; }
        Require(accepted, "invalid action was accepted or reported the wrong error");
    }
    static RoomMap Map(string id = "test-map") => new RoomMap { id = id, songId = id, title = "First Light fixture", artist = "Local QA", difficulty = 2, difficultyMask = 31, packageBytes = 1024, packageHash = new string('a', 64), mods = PlayMods.None };
    /// <summary>
    /// The fixture has three members with host as owner, and a queue holding one map added by host.
    /// </summary>
    static LobbySnapshot Model(RoomStartMode mode = RoomStartMode.HostOnly) => new LobbySnapshot { roomId = "fixture-room", ownerId = "host", name = "HopSlash ロビーテスト", startMode = mode, members = new List<LobbyMember> { new LobbyMember { id = "host", name = "ほすと" }, new LobbyMember { id = "member", name = "あお" }, new LobbyMember { id = "other", name = "いろ" } }, queue = new List<RoomMap> { OwnedMap() } };
    static RoomMap OwnedMap() { var map = Map(); map.addedById = "host"; map.addedByName = "ほすと"; return map; }
}
}
