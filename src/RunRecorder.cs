/*
 * Records one game run while it is played. Each frame Tick starts a session once a camera, a
 * generated world and a body with limbs exist, and ends it when any of them goes away or is
 * replaced. While a session is open, Tick advances the cumulative run time, opens layer visits,
 * polls conditions, limbs and skills every 0.2 s, detects death, revival and the end screen,
 * samples vitals, limbs and the path, and flushes and saves on timers. Every event passes through
 * Emit, which writes it to the RunStore and keeps the last 60 for the death analysis. Game patches
 * reach the recorder through the static Instance; their handlers do nothing while no session is
 * open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CasualtiesAnalyzer;

/// <summary>
/// Watches the running game and writes everything down into the current run's folder.
/// Lives on its own GameObject; the save patches talk to it through the static <see cref="Instance"/>.
/// </summary>
internal sealed class RunRecorder : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake. The save, consume, speech, achievement and self-destruct patches call
    /// into the recorder through this property.
    /// </summary>
    public static RunRecorder Instance { get; private set; }

    // ---- Session bookkeeping ----
    private RunStore _store;                       // null when not recording
    /// <summary>
    /// The body captured at session start. Each frame Tick compares the camera's current body with
    /// it, and any difference ends the session.
    /// </summary>
    private Body _body;
    /// <summary>
    /// The world captured at session start. A different or missing world ends the session in the
    /// same way as a different body.
    /// </summary>
    private WorldGeneration _world;
    /// <summary>
    /// Read for its end screen and death statistics when the run finishes or the player dies.
    /// </summary>
    private PlayerCamera _cam;
    private double _rt;                            // current cumulative run time (seconds)
    private double _rtBase;                        // game-clock reading when the session started
    /// <summary>
    /// Worked example for RunTime: earlier sessions ended at 600 s and the game counter read 50 at
    /// start, so a later reading of 80 gives 600 + (80 − 50) = 630. If the counter ever reads below
    /// 50, Math.Max keeps _rt at 600.
    /// </summary>
    private double _rtOffset;                      // cumulative run time at the start of the session
    /// <summary>
    /// Deadlines measured in unscaled real seconds, so pausing or slowing the game does not delay
    /// flushing, info saves, state polling or the multiplayer check.
    /// </summary>
    private float _nextFlush;
    private float _nextInfoSave;
    private float _nextWatch;
    private float _nextMpCheck;
    /// <summary>
    /// Negative infinity makes the interval test in Sample pass on the first call, so a vitals and
    /// a limb sample are written immediately.
    /// </summary>
    private double _lastSampleRt = double.NegativeInfinity;
    private double _lastLimbRt = double.NegativeInfinity;
    /// <summary>
    /// Counts layer visits rather than depths. It starts from the number of visits already stored,
    /// so ordinals continue across sessions of the same run.
    /// </summary>
    private int _layerOrdinal;                     // 0 = none yet
    /// <summary>
    /// The int.MinValue sentinels never match a real depth or loop count, so the first DetectLayer
    /// call of a session always opens a visit.
    /// </summary>
    private int _layerDepth = int.MinValue;        // detection state for the current layer
    private int _layerLoop = int.MinValue;
    private LayerVisit _currentLayer;
    private bool _layerInfoPending;                // name/modifier text not read yet

    // ---- Player path ----
    private int _pathLayer = -1;
    private double _pathLastRt = double.NegativeInfinity;
    private const float PathStep = 1f;             // metres between recorded points
    private const double PathMinSeconds = 0.25;    // hard cap on the logging rate

    // ---- Life and ending ----
    private bool _wasAlive;
    /// <summary>
    /// True from a detected death until a revival. It is also true at session start when the body
    /// is already dead, so loading a dead character emits no new death.
    /// </summary>
    private bool _dead;
    /// <summary>
    /// Sample keeps writing for 15 s of run time after this point, then stops.
    /// </summary>
    private double _deathRt;
    private double _brainHealthyAt;                // run time when brain health was last 95% or more
    /// <summary>
    /// Kept in memory so a receipt that appears later can be added and the same death file written
    /// again.
    /// </summary>
    private Dictionary<string, object> _deathReport;
    private string _deathFile;
    /// <summary>
    /// Once set, InferEndReason reports save_exit, DetectLayer stops opening visits, and
    /// OnGameSaved ignores any further saves in this session.
    /// </summary>
    private bool _savedThisSession;
    /// <summary>
    /// Edge flag: OnEndScreen runs once each time the end screen becomes visible, not on every
    /// frame it stays open.
    /// </summary>
    private bool _endScreenShown;
    private bool _completed;
    /// <summary>
    /// Run time when the self-destruct patch fired, passed to the death analysis; null if it did
    /// not fire this session.
    /// </summary>
    private double? _selfDestructAt;
    private string _mpRole;                        // "host" / "client" / null for the session

    // ---- Marker ----
    private float _markerFlashUntil;
    private string _markerFlashText;

    // ---- Change watching ----
    private readonly List<BoolWatch> _boolWatches = new();
    /// <summary>
    /// Debounce state for the danger conditions: the confirmed state, the last run time that state
    /// was confirmed, and the last run time each condition was seen active.
    /// </summary>
    private readonly Dictionary<string, bool> _condState = new();
    private readonly Dictionary<string, double> _condChangedAt = new();
    private readonly Dictionary<string, double> _condLastActive = new();
    /// <summary>
    /// Per-limb arrays sized to the body's limb count at session start and indexed by limb
    /// position.
    /// </summary>
    private Limbs.LimbFlags[] _limbFlags = Array.Empty<Limbs.LimbFlags>();
    private bool[] _limbBleeding = Array.Empty<bool>();
    private double[] _limbBleedChangedAt = Array.Empty<double>();
    private string[] _limbNames = Array.Empty<string>();
    /// <summary>
    /// Holds STR, RES and INT in that order, matching the arrays built in InitWatchBaselines and
    /// WatchState.
    /// </summary>
    private int[] _skills = new int[3];

    /// <summary>
    /// Per consumption kind: run time of the first unflushed intake, total amount and number of
    /// intakes.
    /// </summary>
    private readonly Dictionary<string, (double time, float sum, int count)> _consume = new();
    /// <summary>
    /// Speech text mapped to the run time it was last recorded, for the 20-second repeat filter.
    /// </summary>
    private readonly Dictionary<string, double> _speechSeen = new();
    /// <summary>
    /// Achievement types already logged in this session; a type that is already present is not
    /// logged again.
    /// </summary>
    private readonly HashSet<string> _achievements = new();

    /// <summary>The last few logged events, for the cause-of-death analysis.</summary>
    private readonly LinkedList<object> _recentEvents = new();

    /// <summary>
    /// Created on the first OnGUI call, because GUI.skin is only usable inside OnGUI; its font size
    /// is set again every call.
    /// </summary>
    private GUIStyle _style;
    /// <summary>
    /// Shared by Update and LateUpdate. Only the first 20 errors are logged; later ones are still
    /// caught but not written.
    /// </summary>
    private int _errorCount;

    public bool IsRecording => _store != null;
    public Body LocalBody => _body;
    public WorldGeneration RecordingWorld => _world;

    // ------------------------------------------------------------------ Unity lifecycle

    private void Awake()
    {
        // Assigned before anything else so patches that fire early can already reach this object.
        Instance = this;
        // Runs once at startup, before any session here can open a run.
        RunStore.MarkStaleRunsInterrupted();
        // Subscribed once for the object's lifetime; OnAcuteHit itself drops hits while nothing is
        // recording.
        DamageAttribution.OnAcuteHit += OnAcuteHit;
        // The watch definitions do not depend on the body, so they are built once rather than at
        // each session start.
        BuildWatches();
    }

    /// <summary>
    /// Start runs as a coroutine so the portrait work can wait without blocking the frame.
    /// </summary>
    private System.Collections.IEnumerator Start()
    {
        // Runs in parallel with the wait below; the console message does not depend on the
        // portraits.
        StartCoroutine(AnnounceInGameConsole());

        // Real seconds (not affected by any time-scale changes while a run is loading).
        yield return new WaitForSecondsRealtime(2f);
        // A portrait failure is only logged as a warning. Recording does not depend on the
        // portraits.
        try
        {
            SpeciesPortraits.EnsureAll();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not make the species pictures: " + ex);
        }
    }

    /// <summary>
    /// Writes the mod's start-up line into the game's in-game console once the console is ready,
    /// giving up after two minutes. Any failure is ignored: the recorder works without it.
    /// </summary>
    private static System.Collections.IEnumerator AnnounceInGameConsole()
    {
        // Deadline in real seconds since startup, so a paused or slowed game still reaches it.
        var giveUpAt = Time.realtimeSinceStartup + 120f;
        while (Time.realtimeSinceStartup < giveUpAt)
        {
            var console = ConsoleScript.instance;
            // Waits until both the console instance and its private logs field exist, read through
            // Traverse, so the message is only sent when the console can take it.
            if (console != null && Traverse.Create(console).Field("logs").GetValue() != null)
            {
                try
                {
                    // LogToConsole is looked up and invoked through reflection. The coroutine ends
                    // after this one attempt whether or not the call succeeds.
                    AccessTools.Method(typeof(ConsoleScript), "LogToConsole")
                        .Invoke(console, new object[] { "CasualtiesAnalyzer " + Plugin.Version + " started" });
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug("Could not write to the game console: " + ex.Message);
                }
                yield break;
            }
            // Checks again every half second of real time until the deadline.
            yield return new WaitForSecondsRealtime(0.5f);
        }
    }

    private void Update()
    {
        // Every exception from the main loop is caught here, so a fault in one frame does not stop
        // later frames.
        try { Tick(); }
        catch (Exception ex)
        {
            if (_errorCount++ < 20) Plugin.Log.LogError("Could not record a frame: " + ex);
        }
    }

    // LateUpdate runs after the game's own update in the same frame, so damage applied there
    // can be attributed right away.
    private void LateUpdate()
    {
        // Damage attribution only needs frame updates while a session is open.
        if (!IsRecording) return;
        // Passes the run time computed earlier in this frame's Tick, so hits carry the same time
        // base as the other events.
        try { DamageAttribution.FrameUpdate(_rt); }
        catch (Exception ex)
        {
            if (_errorCount++ < 20) Plugin.Log.LogError("Could not find the damage sources in a frame: " + ex);
        }
    }

    private void OnApplicationQuit()
    {
        // With quitting set to true, a session that was not saved, lost, finished or joined as a
        // client is reported as app_quit rather than quit.
        if (IsRecording) EndSession(InferEndReason(quitting: true));
    }

    // ------------------------------------------------------------------ The main loop

    private void Tick()
    {
        // The camera, world and body are read fresh each frame and compared with the ones captured
        // at session start.
        var cam = PlayerCamera.main;
        var world = WorldGeneration.world;
        var body = cam != null ? cam.body : null;

        // Detect the run ending: the player went back to the menu or a new world or body replaced the recorded one.
        if (IsRecording && (world == null || body == null || cam == null ||
                            world != _world || body != _body))
        {
            // After the session ends, control falls through to the not-recording branch, so a new
            // session can start in this same frame if CanStart allows it.
            EndSession(InferEndReason(quitting: false));
        }

        if (!IsRecording)
        {
            // Returns after starting, so the first samples and polls come on the next frame;
            // StartSession already records the first layer itself.
            if (CanStart(cam, world, body)) StartSession(cam, world, body);
            return;
        }

        // Computed once per frame, so every event and sample written in this frame shares the same
        // time.
        _rt = RunTime();
        // Refreshed every frame while brain health is 95 or more, so at death it marks when the
        // brain was last near full.
        if (_body.brainHealth >= DeathAnalyzer.BrainHealthyLevel) _brainHealthyAt = _rt;

        // Called every frame because it only compares two integers unless the layer changed or its
        // details are still pending.
        DetectLayer();

        // The watch interval is 0.2 s of real time, so condition debounces and bleed holds are
        // only checked at that rate.
        if (Time.unscaledTime >= _nextWatch)
        {
            _nextWatch = Time.unscaledTime + 0.2f;
            WatchState();
            // Pending intake is flushed at the same rate as the watches. FlushConsume holds each
            // kind back until it is 3 s old.
            FlushConsume(false);
        }

        // Death is checked before Sample, so the sample taken in the death frame already sees
        // _dead and _deathRt.
        CheckLifeAndEnding();
        Sample();
        HandleMarkerKey();

        // The multiplayer role is polled every 5 s; role changes are reported at most that late.
        if (Time.unscaledTime >= _nextMpCheck)
        {
            _nextMpCheck = Time.unscaledTime + 5f;
            CheckMultiplayer();
        }

        // Buffered records go to disk once per real second. Markers, deaths and saves also flush
        // immediately.
        if (Time.unscaledTime >= _nextFlush)
        {
            _nextFlush = Time.unscaledTime + 1f;
            _store.Flush();
        }
        if (Time.unscaledTime >= _nextInfoSave)
        {
            _nextInfoSave = Time.unscaledTime + 10f;
            UpdateInfoTotals();
            // Keeps the session end time current in every periodic save, so the stored info is
            // never more than about ten seconds behind, even if the session is never ended
            // normally.
            _store.Session.endRunTime = _rt;
            _store.SaveInfo();
        }
    }

    /// <summary>Cumulative run time = carried-over time + the game's run-time counter since the session began.</summary>
    private double RunTime() => _rtOffset + Math.Max(0.0, WorldGeneration.TotalRunTime() - _rtBase);

    // ------------------------------------------------------------------ Starting and ending a session

    private static bool CanStart(PlayerCamera cam, WorldGeneration world, Body body)
    {
        // All three objects must exist; Tick passes nulls whenever the game is not in a run.
        if (cam == null || world == null || body == null) return false;
        // Sessions only start in the scene with this name.
        if (SceneManager.GetActiveScene().name != "SampleScene") return false;
        if (world.biomeOverride == WorldGeneration.OverrideSceneType.Tutorial && !Plugin.RecordTutorial.Value) return false;
        // Waits until world generation has finished, so the first layer and path reads see a
        // complete world.
        if (!world.worldExists || world.generatingWorld) return false;
        // Requires limbs because InitWatchBaselines and the meta record size their per-limb data
        // from this array.
        if (body.limbs == null || body.limbs.Length == 0) return false;
        if (!Plugin.RecordRuns.Value) return false;
        // Any non-null role means multiplayer is active; those runs are skipped unless multiplayer
        // recording is enabled.
        if (!Plugin.RecordMultiplayer.Value && Multiplayer.Role() != null) return false;
        return true;
    }

    /// <summary>
    /// Order matters: the run store is chosen, run time is anchored, per-session state is reset,
    /// baselines are read, and only then is the first record written.
    /// </summary>
    private void StartSession(PlayerCamera cam, WorldGeneration world, Body body)
    {
        _cam = cam;
        _world = world;
        _body = body;

        // The character is read first so SaveLink can match it against the save that was loaded.
        var ch = ReadCharacter(body);
        var linked = SaveLink.TakeLoaded(ch);

        RunStore store = null;
        // A linked save with a run id reopens that run's folder. If the folder is gone, store
        // stays null and a new run is created below.
        if (linked != null && linked.runId != null)
        {
            store = RunStore.Open(linked.runId);
            if (store == null)
                Plugin.Log.LogWarning($"The save belongs to run {linked.runId}, but its folder is missing. Starting a new run.");
        }

        // Multiplayer: joining a server loads no save at all, so look for an earlier run
        // with the same character and continue it.
        var rejoined = false;
        // A rejoin is only tried by a client with no linked save; hosts and single-player sessions
        // always load a save or start fresh.
        if (store == null && linked == null && Multiplayer.Role() == "client")
        {
            var rejoinId = RunStore.FindRejoinRun(ch);
            if (rejoinId != null)
            {
                store = RunStore.Open(rejoinId);
                rejoined = store != null;
                if (rejoined) Plugin.Log.LogInfo($"Joined a multiplayer game again with the character of run {rejoinId}. Continuing that run.");
            }
        }

        // True whenever a save link existed, even one whose folder was missing. In that case the
        // new run is created with resumedFromUnlinkedSave set.
        var resumedFromUnlinked = linked != null || rejoined;

        if (store == null)
        {
            // A new run records the character, settings and mode flags once; continued runs keep
            // the values they were created with.
            var info = new RunInfo
            {
                runId = RunStore.NewRunId(),
                createdUtc = DateTime.UtcNow.ToString("o"),
                character = ch,
                runSettings = ReadRunSettings(),
                resumedFromUnlinkedSave = resumedFromUnlinked,
                gameVersion = Plugin.GameVersion,
                mode =
                {
                    merc = world.isMercRun,
                    unchipped = world.unchippedMode,
                    tutorial = world.biomeOverride == WorldGeneration.OverrideSceneType.Tutorial,
                    togetherInstalled = Multiplayer.TogetherInstalled,
                },
            };
            store = RunStore.Create(info);
        }
        else
        {
            // A reopened run becomes active again and loses the status text from its last ending.
            store.Info.status = "active";
            store.Info.statusDetail = null;
        }

        _store = store;
        // The game counter at session start is the zero point for this session's elapsed time.
        _rtBase = WorldGeneration.TotalRunTime();
        var lastSession = store.Info.sessions.LastOrDefault();
        // Continued runs carry on from the later of the last session end and the stored run time.
        // A new run has no sessions, so its clock starts at the game counter: a counter of 12
        // gives _rtOffset 12 and _rt 12.
        _rtOffset = lastSession != null ? Math.Max(lastSession.endRunTime, store.Info.runTime) : _rtBase;
        _rt = RunTime();
        // The role at session start. CheckMultiplayer later reports changes against this value.
        _mpRole = Multiplayer.Role();
        if (_mpRole != null) store.Info.mode.multiplayerEverActive = true;

        // Opens the session entry that store.Session refers to below.
        store.BeginSession(_rt, resumedFromUnlinked, _mpRole);
        // The rejoined flag is written at session start, so resumes and rejoins can be told apart later.
        store.Session.rejoined = rejoined;
        store.Session.gameVersion = Plugin.GameVersion;
        // Runs created without a game version take the one from the current session.
        if (store.Info.gameVersion == null) store.Info.gameVersion = store.Session.gameVersion;

        // Per-session timers and layer state are reset. The layer ordinal instead continues from
        // the visits already stored in the run.
        _lastSampleRt = double.NegativeInfinity;
        _lastLimbRt = double.NegativeInfinity;
        _layerOrdinal = store.Info.layers.Count;
        _layerDepth = int.MinValue;
        _layerLoop = int.MinValue;
        _currentLayer = null;
        _layerInfoPending = false;
        _pathLayer = -1;
        _pathLastRt = double.NegativeInfinity;

        // Both flags come from the body's current state, so no death or revival is reported for
        // how the character was loaded.
        _wasAlive = body.alive;
        _dead = !body.alive;
        _brainHealthyAt = _rt;
        _deathReport = null;
        _savedThisSession = false;
        _endScreenShown = false;
        _completed = false;
        _selfDestructAt = null;

        // Clears everything kept in memory from a previous session, so old intake, speech,
        // achievements or recent events do not carry into this one.
        _consume.Clear();
        _speechSeen.Clear();
        _achievements.Clear();
        _recentEvents.Clear();
        _condState.Clear();
        _condChangedAt.Clear();
        _condLastActive.Clear();
        MoodleTracker.Reset();

        // Attribution is started on the new body before anything can emit, so hits from the first
        // frames are attributed.
        DamageAttribution.Begin(body);
        // Baselines must be read before the first WatchState; otherwise every condition already
        // present would be logged as starting now.
        InitWatchBaselines(body);
        MedicalArt.EnsureOnce();

        // The meta record lists the vital keys, limb layout and condition keys that the later
        // sample and limb records rely on, so it is written before any of them.
        store.WriteRecord(new Dictionary<string, object>
        {
            ["k"] = "meta",
            ["formatVersion"] = 1,
            ["runId"] = store.Info.runId,
            ["session"] = store.Session.index,
            ["startUtc"] = store.Session.startUtc,
            ["startRunTime"] = Math.Round(_rt, 3),
            ["gameRunTimeAtStart"] = Math.Round(_rtBase, 3),
            ["resumed"] = resumedFromUnlinked,
            ["multiplayer"] = _mpRole,
            ["modVersion"] = Plugin.Version,
            ["gameVersion"] = store.Session.gameVersion,
            ["sampleInterval"] = Plugin.SampleInterval.Value,
            ["vitals"] = Vitals.Keys,
            ["limbs"] = Limbs.Describe(body),
            ["limbFields"] = Limbs.Fields,
            ["conditions"] = Conditions.Danger.Select(c => new Dictionary<string, object> { ["key"] = c.Key, ["label"] = c.Label }).ToList(),
            ["attributionMethods"] = DamageAttribution.PatchedMethodCount,
        });

        // For example, a client rejoin reads "Joined the multiplayer game again", while the first
        // session of a run made from a save that had no link reads "Continued an unrecorded save".
        var startMsg = !resumedFromUnlinked ? "New run started"
                     : rejoined ? "Joined the multiplayer game again"
                     : store.Info.resumedFromUnlinkedSave && store.Info.sessions.Count == 1 ? "Continued an unrecorded save"
                     : "Continued from save";
        if (_mpRole != null) startMsg += $" (multiplayer {_mpRole})";
        // The event type is session_resume for any continued or rejoined run and session_start
        // only for a brand-new one.
        Emit("session", resumedFromUnlinked ? "session_resume" : "session_start", startMsg, new Dictionary<string, object>
        {
            ["session"] = store.Session.index,
            ["multiplayer"] = _mpRole,
            ["savedUtc"] = linked?.savedUtc,
        });

        // Opens the first layer visit immediately, so the info saved next already contains it.
        DetectLayer();
        // The info and the first records are written at once rather than waiting for the timers.
        store.SaveInfo();
        store.Flush();

        Plugin.Log.LogInfo($"Session {store.Session.index} of run {store.Info.runId} started{(resumedFromUnlinked ? " from a save" : "")}.");
    }

    /// <summary>
    /// Checked in priority order. For example, a session that saved and later saw a death still
    /// reports save_exit.
    /// </summary>
    private string InferEndReason(bool quitting)
    {
        if (_savedThisSession) return "save_exit";
        if (_dead) return "death";
        if (_completed) return "completed";
        // Either the current role or the role stored for the session being a client counts as
        // leaving.
        if ((_mpRole == "client" || _store?.Session?.multiplayer == "client")) return "left";
        return quitting ? "app_quit" : "quit";
    }

    /// <summary>
    /// Called from Tick when the world or body changes, and on application quit; it does nothing
    /// when no store is open.
    /// </summary>
    private void EndSession(string reason)
    {
        var store = _store;
        // A local copy is taken because the finally block clears _store while the store is still
        // being used.
        if (store == null) return;

        try
        {
            // Forced so intake still waiting for its 3-second grouping is written before the
            // session_end event.
            FlushConsume(force: true);
            // End the damage-source detector before the character goes away.
            DamageAttribution.End();

            // Close the open layer visit.
            if (_currentLayer != null && !_currentLayer.exitRunTime.HasValue)
            {
                // An open visit is closed with an exit matching the reason; app_quit and quit both
                // map to "quit".
                _currentLayer.exitRunTime = _rt;
                _currentLayer.exit = reason switch
                {
                    "save_exit" => "saved",
                    "death" => "died",
                    "completed" => "completed",
                    "left" => "left",
                    _ => "quit",
                };
            }

            // The status shown for the run. A death uses the cause of the most recent death as its
            // detail.
            var info = store.Info;
            switch (reason)
            {
                case "save_exit":
                    info.status = "suspended";
                    info.statusDetail = "Saved and quit";
                    break;
                case "death":
                    info.status = "dead";
                    info.statusDetail = info.deaths.LastOrDefault()?.cause;
                    break;
                case "completed":
                    info.status = "completed";
                    break;
                case "left":
                    info.status = "left";
                    info.statusDetail = "Left multiplayer session";
                    break;
                default:
                    info.status = "abandoned";
                    info.statusDetail = "Quit without saving";
                    break;
            }

            // app_quit gets its own message here, although the status switch above treats it like
            // quit.
            var msg = reason switch
            {
                "save_exit" => "Saved and quit",
                "death" => "Session ended (died)",
                "completed" => "Session ended (run finished)",
                "app_quit" => "Closed the game without saving",
                "left" => "Left multiplayer session",
                _ => "Quit to the menu without saving",
            };
            // Emitted while _store is still set, because Emit does nothing once recording has
            // stopped.
            Emit("session", "session_end", msg, new Dictionary<string, object> { ["reason"] = reason });

            // Totals are brought up to date before the session is closed, so the ended session
            // records the final run time.
            UpdateInfoTotals();
            store.EndSession(_rt, reason);
            Plugin.Log.LogInfo($"Session {store.Session.index} of run {info.runId} ended. Reason: {reason}.");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not end the session correctly: " + ex);
        }
        finally
        {
            // The finally block always disposes the store and clears the captured objects, so the
            // next Tick sees no session even if ending failed.
            store.Dispose();
            _store = null;
            _body = null;
            _world = null;
            _cam = null;
        }
    }

    /// <summary>
    /// Refreshes the run summary: run time rounded to 0.01 s, deepest depth that only ever grows,
    /// and the character if it was not readable earlier.
    /// </summary>
    private void UpdateInfoTotals()
    {
        var info = _store.Info;
        info.runTime = Math.Round(_rt, 2);
        if (_body != null && _world != null)
        {
            // A failing depth read is ignored and leaves the stored maximum unchanged.
            try { info.maxDepthMeters = Math.Max(info.maxDepthMeters, Math.Round(_world.PlayerTotalDepthMeters(), 1)); }
            catch { }
        }
        // The character is read again when missing or when its specimen number was 0, which covers
        // details that were not yet available at session start.
        if (info.character == null || info.character.specimenId == 0) info.character = ReadCharacter(_body);
    }

    // ------------------------------------------------------------------ Layers

    private void DetectLayer()
    {
        // After a save no new visits are opened, so the visit closed as "saved" stays closed until
        // the session ends.
        if (_savedThisSession) return;

        var depth = _world.biomeDepth;
        var loop = _world.endlessLoops;

        // A change of depth or loop count opens a new visit. Returning to an earlier depth in a
        // new loop counts as a new visit.
        if (depth != _layerDepth || loop != _layerLoop)
        {
            // The previous visit is closed as descended if it was still open.
            if (_currentLayer != null && !_currentLayer.exitRunTime.HasValue)
            {
                _currentLayer.exitRunTime = _rt;
                _currentLayer.exit = "descended";
            }

            _layerDepth = depth;
            _layerLoop = loop;
            // The ordinal counts visits, while layer is the 1-based depth: depth 0 in loop 2 is
            // stored as layer 1 with loop 2.
            _layerOrdinal++;
            _currentLayer = new LayerVisit
            {
                ordinal = _layerOrdinal,
                layer = depth + 1,
                loop = loop,
                session = _store.Session.index,
                enterRunTime = Math.Round(_rt, 2),
                enterUtc = DateTime.UtcNow.ToString("o"),
            };
            _store.Info.layers.Add(_currentLayer);
            // The deepest layer reached only ever grows.
            _store.Info.deepestLayer = Math.Max(_store.Info.deepestLayer, depth + 1);
            // The details are read later because the layer's name, modifier and map are not ready
            // on the frame the depth changes.
            _layerInfoPending = true;
        }

        // The name, the modifier and the generated map load a little late right after arriving.
        if (_layerInfoPending && _world.worldExists && !_world.generatingWorld)
        {
            // Cleared before reading, so a failed read is not retried every frame and the entry
            // event is still emitted.
            _layerInfoPending = false;
            try
            {
                // The title is taken only when the depth is a valid index into the titles array.
                if (_world.biomeTitles != null && depth >= 0 && depth < _world.biomeTitles.Length)
                    _currentLayer.title = Json.StripTags(_world.biomeTitles[depth]);

                // The modifier text lives in non-public fields, reached through Traverse; empty
                // values are left unset.
                var t = Traverse.Create(_world);
                var prefix = Json.StripTags(t.Field("layerPrefix").GetValue<string>());
                var desc = Json.StripTags(t.Field("layerDescription").GetValue<string>());
                if (!string.IsNullOrEmpty(prefix)) _currentLayer.modifier = prefix;
                if (!string.IsNullOrEmpty(desc)) _currentLayer.modifierDescription = desc;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not read the layer name or modifier: " + ex.Message);
            }

            if (Plugin.RecordLayerMaps.Value)
            {
                try
                {
                    // The map is saved in the run's folder and named by visit ordinal, so
                    // revisiting a depth does not overwrite the earlier map.
                    _currentLayer.map = LayerMap.Save(_world, _store.Dir, _currentLayer.ordinal);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not save the layer map: " + Plugin.Redact(ex.Message));
                }
            }

            // For example, "Entered layer 3: Title [Modifier]". Empty parts are left out.
            var msg = $"Entered layer {_currentLayer.layer}" +
                      (string.IsNullOrEmpty(_currentLayer.title) ? "" : ": " + _currentLayer.title) +
                      (string.IsNullOrEmpty(_currentLayer.modifier) ? "" : " [" + _currentLayer.modifier + "]");

            // The entry time is given explicitly, so the event is dated when the layer changed,
            // not when the details finished loading.
            Emit("layer", "layer_enter", msg, new Dictionary<string, object>
            {
                ["ordinal"] = _currentLayer.ordinal,
                ["layer"] = _currentLayer.layer,
                ["loop"] = _currentLayer.loop,
                ["title"] = _currentLayer.title,
                ["modifier"] = _currentLayer.modifier,
                ["modifierDescription"] = _currentLayer.modifierDescription,
            }, _currentLayer.enterRunTime);
            // The info is saved at once, so the new visit and its details are on disk without
            // waiting for the 10-second save.
            _store.SaveInfo();
        }
    }

    // ------------------------------------------------------------------ Vitals and limbs

    private void Sample()
    {
        // Writing stops 15 s of run time after a death and starts again if the body is revived.
        if (_dead && _rt - _deathRt > 15) return; // keep a little time after death

        // If the run time went backwards, start the timers again.
        if (_rt < _lastSampleRt)
        {
            // Resetting to negative infinity makes the next interval checks pass, so sampling
            // resumes at once instead of waiting for the time to catch up.
            _lastSampleRt = double.NegativeInfinity;
            _lastLimbRt = double.NegativeInfinity;
        }
        if (_rt < _pathLastRt) _pathLastRt = double.NegativeInfinity;

        // The path has its own time and distance throttle, so it runs independently of the sample
        // interval.
        SamplePath();

        if (_rt - _lastSampleRt >= Plugin.SampleInterval.Value)
        {
            _lastSampleRt = _rt;
            // NaN is written when the depth cannot be read; the stored maximum is only updated
            // from real readings.
            float depth = float.NaN;
            try { depth = _world.PlayerTotalDepthMeters(); } catch { }
            _store.WriteSample(_rt, _layerOrdinal, depth, Vitals.Read(_body));
            if (!float.IsNaN(depth)) _store.Info.maxDepthMeters = Math.Max(_store.Info.maxDepthMeters, Math.Round(depth, 1));
        }

        // Limbs use their own interval, separate from the vitals interval.
        if (_rt - _lastLimbRt >= Plugin.LimbSampleInterval.Value)
        {
            _lastLimbRt = _rt;
            var limbs = new List<float[]>(_body.limbs.Length);
            // Each limb is read with its index, in the same order the meta record described them.
            for (var i = 0; i < _body.limbs.Length; i++) limbs.Add(Limbs.Read(_body.limbs[i], i));
            _store.WriteLimbSample(_rt, limbs);
        }
    }

    private void SamplePath()
    {
        // Points are only taken once the layer's details and map are ready, so they share that
        // layer's map coordinates.
        if (_currentLayer == null || _layerInfoPending || _world.generatingWorld) return;

        Vector2 point;
        // If the position cannot be converted to map coordinates, this frame writes no point.
        try { point = LayerMap.ToMap(_world, _body.transform.position); }
        catch { return; }

        // Throttle in run time and distance within the same layer.
        if (_pathLayer == _layerOrdinal &&
            (_rt - _pathLastRt < PathMinSeconds || (point - _pathLast).sqrMagnitude < PathStep * PathStep)) return;

        // Reached on the first point in a layer, or when both at least 0.25 s and 1 m have passed
        // within the same layer. Example: 2 s later but 0.5 m away is skipped; 0.3 s later and 1.2
        // m away is written.
        _pathLayer = _layerOrdinal;
        _pathLast = point;
        _pathLastRt = _rt;
        _store.WritePosition(_rt, _layerOrdinal, point.x, point.y);
    }

    /// <summary>
    /// Compared against the next point only while _pathLayer still matches the current layer.
    /// </summary>
    private Vector2 _pathLast;

    // ------------------------------------------------------------------ Change watching

    private sealed class BoolWatch
    {
        public string key;
        public string category;
        public Func<Body, bool> read;
        public string onMsg;
        public string offMsg;
        /// <summary>
        /// The last value read. A null onMsg or offMsg still updates it but emits nothing for that
        /// direction.
        /// </summary>
        public bool state;
    }

    /// <summary>
    /// Each entry pairs a read function with its on and off messages. The event type is the key
    /// plus _on or _off.
    /// </summary>
    private void BuildWatches()
    {
        // Local helper that keeps each watch on one line.
        void W(string key, string cat, Func<Body, bool> read, string on, string off)
            => _boolWatches.Add(new BoolWatch { key = key, category = cat, read = read, onMsg = on, offMsg = off });

        // Tracks the inverse of conscious, so "on" means the body is unconscious.
        W("unconscious", "condition", b => !b.conscious, "Lost consciousness", "Regained consciousness");
        W("sleeping", "action", b => b.sleeping, "Fell asleep", "Woke up");
        // Last stand, disfigurement, eye loss and the neural booster only log their start; a
        // change back is tracked silently.
        W("last_stand", "condition", b => b.lastStandTime > 0f, "Last stand started", null);
        W("mind_wiped", "condition", b => b.mindWipe != null, "Mind wiped", "Mind wipe ended");
        W("disfigured", "injury", b => b.disfigured, "Disfigured", null);
        W("eye_gone", "injury", b => b.eyeGone, "Lost an eye", null);
        W("blind", "injury", b => b.bothEyesGone, "Lost both eyes", null);
        W("neural_booster", "action", b => b.usedNeuralBooster, "Used a neural booster", null);
        W("stimulants", "condition", b => b.onHardStimulants, "Hard stimulants started", "Hard stimulants ended");
    }

    /// <summary>
    /// Reads the current state of everything WatchState compares against, so only changes made
    /// after session start are logged.
    /// </summary>
    private void InitWatchBaselines(Body b)
    {
        foreach (var w in _boolWatches) w.state = SafeRead(w.read, b);

        foreach (var c in Conditions.Danger)
        {
            // Each condition starts confirmed at its present state, with its change time set to
            // now.
            var active = Conditions.SafeActive(c, b);
            _condState[c.Key] = active;
            _condChangedAt[c.Key] = _rt;
            if (active) _condLastActive[c.Key] = _rt;
        }

        var n = b.limbs.Length;
        _limbFlags = new Limbs.LimbFlags[n];
        _limbBleeding = new bool[n];
        _limbBleedChangedAt = new double[n];
        _limbNames = new string[n];
        for (var i = 0; i < n; i++)
        {
            _limbFlags[i] = Limbs.GetFlags(b.limbs[i]);
            // Uses the higher start threshold of the hysteresis in WatchState, so a limb counts as
            // bleeding only above 0.02.
            _limbBleeding[i] = b.limbs[i].totalBleedAmount > 0.02f;
            _limbNames[i] = Limbs.DisplayName(b.limbs[i]);
        }

        // A body without skills gets zeros, so the first real reading is logged as increases.
        _skills = b.skills != null ? new[] { b.skills.STR, b.skills.RES, b.skills.INT } : new[] { 0, 0, 0 };
    }

    /// <summary>
    /// A read that throws counts as false, so one broken check cannot stop the others.
    /// </summary>
    private static bool SafeRead(Func<Body, bool> f, Body b) { try { return f(b); } catch { return false; } }

    private void WatchState()
    {
        var b = _body;
        if (b == null) return;

        foreach (var w in _boolWatches)
        {
            var v = SafeRead(w.read, b);
            // Only a change from the stored state produces an event.
            if (v == w.state) continue;
            w.state = v;
            var msg = v ? w.onMsg : w.offMsg;
            if (msg != null) Emit(w.category, w.key + (v ? "_on" : "_off"), msg);
        }

        // Debounce: _condChangedAt moves to now on every poll that agrees with the stored state,
        // so a new state must hold for 1.5 s after the last agreeing poll. Example: last agreement
        // at 10.0 and active from 10.2; the event is emitted at the first poll at or after 11.5.
        foreach (var c in Conditions.Danger)
        {
            var active = Conditions.SafeActive(c, b);
            // The last-active time is updated even while a change is still settling, so the death
            // analysis sees conditions too brief to be logged.
            if (active) _condLastActive[c.Key] = _rt;
            var current = _condState[c.Key];
            if (active == current)
            {
                _condChangedAt[c.Key] = _rt;
                continue;
            }
            if (_rt - _condChangedAt[c.Key] < 1.5) continue; // still settling
            _condState[c.Key] = active;
            _condChangedAt[c.Key] = _rt;
            Emit("danger", active ? "danger_on" : "danger_off", active ? c.Label : c.Label + " ended",
                new Dictionary<string, object> { ["key"] = c.Key });
        }

        // Bounded by both lengths, so a limb count different from the baseline does not index past
        // the arrays.
        for (var i = 0; i < b.limbs.Length && i < _limbFlags.Length; i++)
        {
            var limb = b.limbs[i];
            var f = Limbs.GetFlags(limb);
            // XOR leaves exactly the flags that changed since the last poll.
            var diff = f ^ _limbFlags[i];
            if (diff != 0)
            {
                // Each changed flag produces its own event; the None value is skipped.
                foreach (Limbs.LimbFlags bit in Enum.GetValues(typeof(Limbs.LimbFlags)))
                {
                    if (bit == Limbs.LimbFlags.None) continue;
                    if ((diff & bit) == 0) continue;
                    LimbFlagEvent(i, bit, (f & bit) != 0);
                }
                _limbFlags[i] = f;
            }

            // Hysteresis: bleeding starts above 0.02 but only stops at 0.005 or below, so an
            // amount hovering near one threshold does not flip back and forth.
            var bleeding = _limbBleeding[i]
                ? limb.totalBleedAmount > 0.005f
                : limb.totalBleedAmount > 0.02f;
            // Each limb's bleeding state can change at most once every 4 s; a change arriving
            // sooner is picked up on a later poll if it still holds.
            if (bleeding != _limbBleeding[i] && _rt - _limbBleedChangedAt[i] > 4)
            {
                _limbBleeding[i] = bleeding;
                _limbBleedChangedAt[i] = _rt;
                Emit(bleeding ? "injury" : "treatment",
                    bleeding ? "bleeding_on" : "bleeding_off",
                    bleeding ? _limbNames[i] + " bleeding" : _limbNames[i] + " stopped bleeding",
                    new Dictionary<string, object> { ["limb"] = _limbNames[i], ["limbIndex"] = i, ["bleed"] = Json.Num(limb.totalBleedAmount, 3) });
            }
        }

        // Any rise or fall in a skill is logged with its new value. If skills are missing, the
        // stored values are kept.
        if (b.skills != null)
        {
            var cur = new[] { b.skills.STR, b.skills.RES, b.skills.INT };
            var names = new[] { "STR", "RES", "INT" };
            for (var i = 0; i < 3; i++)
            {
                if (cur[i] > _skills[i])
                    Emit("progress", "skill_up", $"{names[i]} increased to {cur[i]}", new Dictionary<string, object> { ["skill"] = names[i], ["value"] = cur[i] });
                else if (cur[i] < _skills[i])
                    Emit("progress", "skill_down", $"{names[i]} decreased to {cur[i]}", new Dictionary<string, object> { ["skill"] = names[i], ["value"] = cur[i] });
            }
            _skills = cur;
        }
    }

    /// <summary>
    /// Builds the event type from the flag name, for example limb_broken_on. Splint, prosthetic and
    /// tourniquet changes are always treatments, and flags not listed here emit nothing.
    /// </summary>
    private void LimbFlagEvent(int i, Limbs.LimbFlags f, bool on)
    {
        var name = _limbNames[i];
        string msg, cat;
        switch (f)
        {
            case Limbs.LimbFlags.Broken: msg = on ? name + " broken" : name + " bone healed"; cat = on ? "injury" : "treatment"; break;
            case Limbs.LimbFlags.Dislocated: msg = on ? name + " dislocated" : name + " put back in place"; cat = on ? "injury" : "treatment"; break;
            case Limbs.LimbFlags.Splinted: msg = on ? name + " splinted" : "Splint removed from " + name; cat = "treatment"; break;
            case Limbs.LimbFlags.Infected: msg = on ? name + " infected" : name + " infection cleared"; cat = on ? "injury" : "treatment"; break;
            case Limbs.LimbFlags.Dismembered: msg = on ? "Lost " + name + "!" : name + " reattached"; cat = on ? "injury" : "treatment"; break;
            case Limbs.LimbFlags.Prosthetic: msg = on ? "Prosthetic fitted to " + name : "Prosthetic removed from " + name; cat = "treatment"; break;
            case Limbs.LimbFlags.Shrapnel: msg = on ? "Shrapnel in " + name : "Shrapnel removed from " + name; cat = on ? "injury" : "treatment"; break;
            case Limbs.LimbFlags.Tourniquet: msg = on ? "Tourniquet on " + name : "Tourniquet removed from " + name; cat = "treatment"; break;
            default: return;
        }
        Emit(cat, "limb_" + f.ToString().ToLowerInvariant() + (on ? "_on" : "_off"), msg,
            new Dictionary<string, object> { ["limb"] = name, ["limbIndex"] = i });
    }

    // ------------------------------------------------------------------ Life, death and the end of the run

    private void CheckLifeAndEnding()
    {
        // Death is detected on the alive-to-dead edge. Revival needs a recorded death, so a body
        // that was dead at session start and comes alive is not reported as revived.
        var alive = _body.alive;
        if (_wasAlive && !alive) OnDeath();
        else if (!_wasAlive && alive && _dead) OnRevive();
        _wasAlive = alive;

        // The end screen counts as showing only while its object is active in the hierarchy;
        // hiding it rearms the check.
        var endScreen = _cam != null ? _cam.endScreen : null;
        var showing = endScreen != null && endScreen.gameObject.activeInHierarchy;
        if (showing && !_endScreenShown)
        {
            _endScreenShown = true;
            OnEndScreen();
        }
        else if (!showing && _endScreenShown)
        {
            _endScreenShown = false;
        }
    }

    /// <summary>
    /// Records a death: polls state once more, builds the analysis context, writes the death file,
    /// and updates the run info.
    /// </summary>
    private void OnDeath()
    {
        // A final poll and attribution flush make changes from the last frame part of the recent
        // events the analysis reads.
        WatchState();
        DamageAttribution.FlushPending();

        _dead = true;
        _deathRt = _rt;
        var info = _store.Info;
        // Death indexes start at 1, so the first death is written to death-1.json.
        var index = info.deaths.Count + 1;

        Dictionary<string, object> death;
        try
        {
            float depth = 0f;
            try { depth = _world.PlayerTotalDepthMeters(); } catch { }

            // The context holds copies of the conditions, recent events and last-active times, so
            // later polling does not change what the analysis saw.
            var ctx = new DeathContext
            {
                body = _body,
                runId = info.runId,
                deathIndex = index,
                runTime = _rt,
                layerOrdinal = _layerOrdinal,
                layer = _currentLayer?.layer ?? (_world.biomeDepth + 1),
                layerTitle = _currentLayer?.title,
                depthMeters = depth,
                activeConditions = new HashSet<string>(
                    Conditions.Danger.Where(c => Conditions.SafeActive(c, _body)).Select(c => c.Key)),
                conditionLastActive = new Dictionary<string, double>(_condLastActive),
                selfDestructAt = _selfDestructAt,
                brainHealthyAt = _brainHealthyAt,
                recentEvents = _recentEvents.ToList(),
                moodles = MoodleTracker.Current(),
            };

            death = DeathAnalyzer.Analyze(ctx);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Could not find the cause of death: " + ex);
            // Fallback report with the same basic keys, so the code below and the death file still
            // have a cause, final vitals and limbs.
            death = new Dictionary<string, object>
            {
                ["formatVersion"] = 1,
                ["runId"] = info.runId,
                ["deathIndex"] = index,
                ["runTime"] = _rt,
                ["cause"] = new Dictionary<string, object> { ["primary"] = "Unknown", ["summary"] = "Couldn't work out the cause: " + ex.Message },
                ["finalVitals"] = Vitals.ReadNamed(_body),
                ["limbs"] = Limbs.Snapshot(_body),
            };
        }

        // Falls back to "Unknown" when the report has no cause dictionary or no primary text.
        var primary = (death["cause"] as Dictionary<string, object>)?["primary"] as string ?? "Unknown";
        var summary = (death["cause"] as Dictionary<string, object>)?["summary"] as string;

        _deathFile = $"death-{index}.json";
        _deathReport = death;
        // Written as a separate file beside the event log; the run info keeps only a reference to
        // it.
        _store.WriteSideFile(_deathFile, death);

        info.deaths.Add(new DeathRef { index = index, file = _deathFile, runTime = Math.Round(_rt, 2), utc = DateTime.UtcNow.ToString("o"), cause = primary });
        info.status = "dead";
        info.statusDetail = primary;

        // The event carries the death file name, so a reader can find the full report from the
        // log.
        Emit("death", "death", "Died: " + primary, new Dictionary<string, object>
        {
            ["cause"] = primary,
            ["summary"] = summary,
            ["file"] = _deathFile,
        });

        // The info is saved and flushed at once, so the death is on disk even if the game closes
        // right after.
        UpdateInfoTotals();
        _store.SaveInfo();
        _store.Flush();
    }

    /// <summary>
    /// Marks the most recent death as revived and sets the run back to active; a later death gets
    /// the next index.
    /// </summary>
    private void OnRevive()
    {
        _dead = false;
        var info = _store.Info;
        var last = info.deaths.LastOrDefault();
        if (last != null) last.revived = true;
        info.status = "active";
        info.statusDetail = null;
        Emit("death", "revived", "Revived");
        _store.SaveInfo();
    }

    /// <summary>
    /// The end screen can appear for a real death or for finishing a run. After a recorded death
    /// the receipt goes into the death report; otherwise a living body means the run was finished.
    /// </summary>
    private void OnEndScreen()
    {
        // Nothing is recorded if the death statistics cannot be read.
        var receipt = ReadReceipt();
        if (receipt == null) return;

        // After a recorded death the same death file is written again with the receipt added.
        if (_dead && _deathReport != null)
        {
            _deathReport["receipt"] = receipt;
            _store.WriteSideFile(_deathFile, _deathReport);
            Emit("death", "receipt", "Death receipt shown", new Dictionary<string, object> { ["receipt"] = receipt });
            return;
        }

        // A living body at the end screen means the run was finished. A dead body without a report
        // records nothing.
        if (_body.alive)
        {
            _completed = true;
            var info = _store.Info;
            info.ending = new EndingInfo { runTime = Math.Round(_rt, 2), utc = DateTime.UtcNow.ToString("o"), receipt = receipt };
            info.status = "completed";
            // The third receipt line, when present, becomes the status detail and part of the
            // message.
            info.statusDetail = receipt.Count > 2 ? receipt[2] : null;
            Emit("session", "run_complete", "Run finished" + (receipt.Count > 2 ? ": " + receipt[2] : ""),
                new Dictionary<string, object> { ["receipt"] = receipt });
            _store.SaveInfo();
        }
    }

    /// <summary>
    /// Reads up to 14 receipt lines from the children of the death statistics, with tags stripped.
    /// A child without text gives an empty line, so later lines keep their positions.
    /// </summary>
    private List<string> ReadReceipt()
    {
        try
        {
            var stats = _cam.deathStats;
            if (stats == null) return null;
            var lines = new List<string>();
            for (var i = 0; i < stats.childCount && i < 14; i++)
            {
                var text = stats.GetChild(i).GetComponent<TextMeshProUGUI>();
                lines.Add(text != null ? Json.StripTags(text.text) : "");
            }
            return lines;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug("Could not read the death receipt: " + ex.Message);
            return null;
        }
    }

    // ------------------------------------------------------------------ Saving, consumables, speech etc.

    public void OnGameSaved()
    {
        // Only the first save of a session is acted on.
        if (!IsRecording) return;
        if (_savedThisSession) return;
        _savedThisSession = true;

        // Remember which save this run lives in, so the next session in the same save file
        // continues this run rather than starting a new one.
        SaveLink.Remember(_store.Info.runId, _rt, ReadCharacter(_body));

        // This flag tells a save made through the saveandquit command apart from an ordinary save.
        var command = SaveAndQuitCommandPatch.Active;
        Emit("session", "saved", command ? "Game saved (saveandquit command)" : "Game saved",
            command ? new Dictionary<string, object> { ["command"] = "saveandquit" } : null);
        // The visit is closed as saved, and DetectLayer will not open another one for the rest of
        // the session.
        if (_currentLayer != null && !_currentLayer.exitRunTime.HasValue)
        {
            _currentLayer.exitRunTime = Math.Round(_rt, 2);
            _currentLayer.exit = "saved";
        }
        // Set here without changing the status detail; EndSession later sets the detail when the
        // session closes with save_exit.
        _store.Info.status = "suspended";
        UpdateInfoTotals();
        _store.SaveInfo();
        // Saved and flushed at once, so the link and the status are on disk before the game
        // leaves.
        _store.Flush();
    }

    /// <summary>Collects eating and drinking; <see cref="FlushConsume"/> writes each kind as one event.</summary>
    public void OnConsume(string kind, float amount)
    {
        // The first intake of a kind fixes the event time. Later intakes add to its sum and count
        // until it is flushed.
        if (!IsRecording) return;
        if (_consume.TryGetValue(kind, out var c))
            _consume[kind] = (c.time, c.sum + amount, c.count + 1);
        else
            _consume[kind] = (_rt, amount, 1);
    }

    /// <summary>Writes the collected eating and drinking once three seconds have passed, or at once when forced.</summary>
    private void FlushConsume(bool force)
    {
        // Kinds are copied to a list because entries are removed during the loop.
        if (_consume.Count == 0) return;
        foreach (var kind in _consume.Keys.ToList())
        {
            var c = _consume[kind];
            // A kind waits until it is 3 s old. If run time went backwards past its start, it is
            // written at once instead of waiting.
            if (!force && _rt - c.time < 3 && _rt >= c.time) continue;
            _consume.Remove(kind);
            // Any kind other than "eat" is worded as drinking. Example: eating 10 at 50 s and 15
            // at 51 s gives one "Ate (food +25)" event dated 50 s.
            var msg = kind == "eat" ? $"Ate (food +{c.sum:0})" : $"Drank (water +{c.sum:0})";
            Emit("action", kind, msg, new Dictionary<string, object> { ["amount"] = Json.Num(c.sum, 1) }, c.time);
        }
    }

    /// <summary>Records a line of in-game speech, skipping the same line within 20 seconds.</summary>
    public void OnSpeech(string text)
    {
        if (!IsRecording || string.IsNullOrEmpty(text)) return;
        text = Json.StripTags(text);
        // Skips the same text within 20 s of run time. If run time went backwards, the line is
        // logged again.
        if (_speechSeen.TryGetValue(text, out var seen) && _rt - seen < 20 && _rt >= seen) return;
        _speechSeen[text] = _rt;
        Emit("speech", "speech", "\"" + text + "\"");
    }

    /// <summary>Called by the achievement-completion patch; empty types are ignored.</summary>
    public void OnAchievement(string type)
    {
        if (!IsRecording || string.IsNullOrEmpty(type)) return;
        // HashSet.Add returns false for a type already seen this session.
        if (!_achievements.Add(type)) return;
        Emit("achievement", "achievement", "Achievement: " + type, new Dictionary<string, object> { ["id"] = type });
    }

    /// <summary>Called by the self-destruct patch just before the countdown starts.</summary>
    public void OnSelfDestruct()
    {
        if (!IsRecording) return;
        // Kept for the death analysis and overwritten if the patch fires again.
        _selfDestructAt = _rt;
        Emit("condition", "self_destruct", "Self-destruct started");
    }

    /// <summary>Logs a hit found by the damage attribution.</summary>
    private void OnAcuteHit(DamageAttribution.AcuteHit hit)
    {
        if (!IsRecording) return;
        var limbs = new List<string>();
        var detail = new List<object>();
        // Bounded by both arrays, so a hit with more entries than recorded limbs is cut to the
        // known limbs.
        for (var i = 0; i < hit.skin.Length && i < _limbNames.Length; i++)
        {
            var d = hit.skin[i] + hit.muscle[i];
            // A limb is listed only if its skin and muscle damage together reach 0.05.
            if (d < 0.05f) continue;
            limbs.Add(_limbNames[i]);
            detail.Add(new Dictionary<string, object> { ["name"] = _limbNames[i], ["skin"] = Json.Num(hit.skin[i], 1), ["muscle"] = Json.Num(hit.muscle[i], 1) });
        }
        // Names at most three limbs and counts the rest. With five limbs hit the text reads " to
        // A, B, C +2".
        var where = limbs.Count == 0 ? "" : " to " + string.Join(", ", limbs.Take(3)) + (limbs.Count > 3 ? $" +{limbs.Count - 3}" : "");
        var brain = hit.brain >= 0.1f ? $", brain -{hit.brain:0.#}" : "";
        // Dated with the hit's own time rather than the current run time.
        Emit("damage", "damage", $"{hit.label}: -{hit.Total:0.#} health{where}{brain}",
            new Dictionary<string, object>
            {
                ["source"] = hit.source, ["label"] = hit.label, ["total"] = Json.Num(hit.Total, 2), ["brain"] = Json.Num(hit.brain, 2),
                ["limbs"] = detail,
            },
            hit.t);
    }

    /// <summary>
    /// Called every frame while recording. GetKeyDown is true only in the frame the key goes down,
    /// so holding it adds one marker.
    /// </summary>
    private void HandleMarkerKey()
    {
        if (!Input.GetKeyDown(Plugin.MarkerKey.Value)) return;
        var info = _store.Info;
        // The count is stored in the run info, so numbering continues across sessions; the id
        // joins the session index and number, for example m2-5.
        info.markerCount += 1;
        var id = $"m{_store.Session.index}-{info.markerCount}";
        float depth = 0;
        try { depth = _world.PlayerTotalDepthMeters(); } catch { }
        Emit("marker", "marker", $"Marker {info.markerCount}", new Dictionary<string, object>
        {
            ["id"] = id,
            ["number"] = info.markerCount,
            ["layer"] = _currentLayer?.layer,
            ["depth"] = Json.Num(depth, 1),
        });
        _store.Flush(); // make sure the marker is on disk even if the game is about to crash
        _markerFlashText = $"Marker {info.markerCount} added";
        // Shows the confirmation in the indicator for two real seconds.
        _markerFlashUntil = Time.unscaledTime + 2f;
    }

    private void CheckMultiplayer()
    {
        var role = Multiplayer.Role();
        // Compared with the last known role, so each change is reported once.
        if (role == _mpRole) return;
        var prev = _mpRole;
        _mpRole = role;
        if (role != null)
        {
            _store.Info.mode.multiplayerEverActive = true;
            // A session that started without multiplayer takes the first role it gets.
            if (_store.Session.multiplayer == null) _store.Session.multiplayer = role;
        }
        // When multiplayer ends, the message names the role held before.
        Emit("session", "multiplayer", role != null ? "Multiplayer started (" + role + ")" : "Multiplayer ended (you were " + prev + ")",
            new Dictionary<string, object> { ["role"] = role, ["previous"] = prev });
    }

    /// <summary>Adds one event to the run's log.</summary>
    public void Emit(string category, string type, string msg, Dictionary<string, object> data = null, double? t = null)
    {
        // Writes one event and keeps a copy for the death analysis.
        if (!IsRecording) return;
        // Compact keys: k marks an event, t the run time rounded to 1 ms, u wall-clock Unix
        // milliseconds, c the category, and l the current layer ordinal.
        var rec = new Dictionary<string, object>
        {
            ["k"] = "e",
            ["t"] = Math.Round(t ?? _rt, 3),
            ["u"] = Json.UnixMs(),
            ["c"] = category,
            ["type"] = type,
            ["msg"] = msg,
            ["l"] = _layerOrdinal,
        };
        if (data != null) rec["data"] = data;
        _store.WriteRecord(rec);

        // The same dictionary is also kept in memory; the oldest entries are dropped beyond 60.
        _recentEvents.AddLast(rec);
        while (_recentEvents.Count > 60) _recentEvents.RemoveFirst();
    }

    // ------------------------------------------------------------------ Character and mode

    private static CharacterInfo ReadCharacter(Body body)
    {
        // Any field that cannot be read keeps its default, so this method always returns an
        // object.
        var ch = new CharacterInfo();
        if (body != null)
        {
            ch.type = body.charType;
            // charType 1 and 2 each have their own label; every other value gets the default
            // label.
            ch.model = body.charType switch { 1 => "SAW-03", 2 => "SAW-12", _ => "SAW-01" };
        }

        // cInfo is [height, age, specimen number, firmware].
        try
        {
            var info = WoundView.view != null ? WoundView.view.cInfo : null;
            // The four values are read only when the array has at least four entries; any failure
            // leaves them at their defaults.
            if (info != null && info.Length >= 4)
            {
                ch.height = info[0];
                ch.age = info[1];
                ch.specimenId = info[2];
                ch.firmware = info[3];
            }
        }
        catch { }

        return ch;
    }

    /// <summary>Copies the run settings, turning values that are not simple types into text.</summary>
    private static Dictionary<string, object> ReadRunSettings()
    {
        // Returns null when there are no settings or reading them fails.
        try
        {
            var rs = WorldGeneration.runSettings;
            if (rs == null) return null;
            var d = new Dictionary<string, object>();
            foreach (var kv in rs)
            {
                var v = kv.Value;
                // Strings, booleans and numbers are kept as they are; other values become their
                // ToString text, and null stays null.
                d[kv.Key] = v is string or bool or int or float or double or long ? v : v?.ToString();
            }
            return d;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ On-screen indicator

    private void OnGUI()
    {
        if (!IsRecording || !Plugin.ShowIndicator.Value) return;
        // Drawn only in the repaint pass; layout and input passes call OnGUI too and would draw it
        // twice.
        if (Event.current.type != UnityEngine.EventType.Repaint) return;

        // Scales with screen height against 1080, but never below 0.75. At 720 pixels the font is
        // 13 × 0.75 = 9.75, rounded to 10; at 1440 it is 17.
        var scale = Mathf.Max(0.75f, Screen.height / 1080f);
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = false };
        }
        _style.fontSize = Mathf.RoundToInt(13f * scale);

        // Brightness pulses between 0.55 and 1.0 with real time, so the dot keeps blinking while
        // the game is paused.
        var blink = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 2.2f));
        // The brightness becomes a two-digit hex alpha appended to the colour. For example, 0.55 ×
        // 255 = 140.25 rounds to 140, written 8C.
        var dot = $"<color=#ff3b30{Mathf.RoundToInt(blink * 255f):X2}>●</color>";
        var layer = _currentLayer != null ? $" L{_currentLayer.layer}" : "";
        var mp = _mpRole != null ? " MP" : "";
        var text = dot + " <color=#ffffffaa>REC" + layer + mp + "</color>";

        string flash = null;
        // The marker confirmation shows only until its deadline.
        if (Time.unscaledTime < _markerFlashUntil) flash = "<color=#ffd60aff>⚑ " + _markerFlashText + "</color>";

        var pad = 10f * scale;
        var anchor = Plugin.IndicatorPosition.Value;
        // Any anchor that is not top counts as bottom, so middle anchors are drawn at the bottom
        // edge.
        var center = anchor is TextAnchor.UpperCenter or TextAnchor.LowerCenter or TextAnchor.MiddleCenter;
        var right = anchor is TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight;
        var top = anchor is TextAnchor.UpperLeft or TextAnchor.UpperCenter or TextAnchor.UpperRight;

        // Centred layouts stack the confirmation as a second line; side layouts append it to the
        // same line.
        if (center)
        {
            var size = DrawIndicatorLine(text, top ? pad : Screen.height - pad, top, true, false, pad);
            if (flash != null)
            {
                // The second line is offset by the first line's height plus a small scaled gap,
                // downward from the top edge or upward from the bottom edge.
                var dy = size.y + 2f * scale;
                DrawIndicatorLine(flash, top ? pad + dy : Screen.height - pad - dy, top, true, false, pad);
            }
        }
        else
        {
            var line = flash != null ? text + "   " + flash : text;
            DrawIndicatorLine(line, top ? pad : Screen.height - pad, top, false, right, pad);
        }
    }

    /// <summary>Draws one indicator line at the screen edge it belongs to and returns its size.</summary>
    private Vector2 DrawIndicatorLine(string text, float edgeY, bool top, bool center, bool right, float pad)
    {
        // Left, right and centre positions are computed from the measured text size. For a bottom
        // edge, y is moved up by the text height.
        var gc = new GUIContent(text);
        var size = _style.CalcSize(gc);
        var x = center ? (Screen.width - size.x) / 2f : right ? Screen.width - size.x - pad : pad;
        var y = top ? edgeY : edgeY - size.y;
        // The rectangle is 4 pixels wider than measured, so the last glyph is not clipped.
        GUI.Label(new Rect(x, y, size.x + 4f, size.y), gc, _style);
        return size;
    }
}
