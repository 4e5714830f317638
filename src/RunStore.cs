/*
 * Keeps one folder per run under the runs directory. Each folder holds run.json with the run's
 * metadata and one append-only ndjson file per play session. Create or Open yields a RunStore.
 * BeginSession adds a SessionInfo to Info and opens that session's file, the Write methods append
 * one JSON object per line, and EndSession stamps the session, closes the file and saves run.json.
 * The static scans read every stored run.json, either to find a left multiplayer run of the same
 * character or to turn runs still marked active into interrupted ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace CasualtiesAnalyzer
{
    // ---- The per-run metadata file (run.json) ----

    internal sealed class RunInfo
    {
        public int formatVersion = 1;
        /// <summary>
        /// Only "active" runs are rewritten by MarkStaleRunsInterrupted, and only "left" runs are
        /// offered by FindRejoinRun.
        /// </summary>
        public string status = "active";            // active | suspended | dead | completed | left | abandoned | interrupted
        public string runId;
        public string createdUtc;
        public string updatedUtc;
        public string statusDetail;                 // readable reason for the status
        public CharacterInfo character;
        public ModeInfo mode = new ModeInfo();
        public Dictionary<string, object> runSettings;
        public bool resumedFromUnlinkedSave;
        /// <summary>
        /// Each entry is the same object that RunStore.Session points to, so end stamps set on
        /// Session reach run.json at the next SaveInfo.
        /// </summary>
        public List<SessionInfo> sessions = new List<SessionInfo>();
        public List<LayerVisit> layers = new List<LayerVisit>();
        public List<DeathRef> deaths = new List<DeathRef>();
        public EndingInfo ending;
        public double runTime;
        public double maxDepthMeters;
        public int deepestLayer;
        public int markerCount;
        public string gameVersion;
        public string modVersion = Plugin.Version;
    }

    /// <summary>
    /// FindRejoinRun identifies a character by type, specimenId, height and age, and SaveLink also
    /// compares firmware; a specimenId of 0 is treated as missing in both.
    /// </summary>
    internal sealed class CharacterInfo
    {
        public int type;            // Character.Type
        public string model;
        public int specimenId;
        public int height;
        public int age;
        public int firmware;
    }

    internal sealed class ModeInfo
    {
        public bool merc;
        public bool unchipped;
        public bool tutorial;
        public bool togetherInstalled;
        public bool multiplayerEverActive;
    }

    internal sealed class SessionInfo
    {
        /// <summary>
        /// One-based: BeginSession sets it to the count of earlier sessions plus one, and the file
        /// name is built from it.
        /// </summary>
        public int index;
        public string file;         // "session-001.ndjson"
        public string startUtc;
        public string endUtc;
        public double startRunTime;
        public double endRunTime;
        public bool resumed;
        /// <summary>
        /// A null end reason on the last session is what MarkStaleRunsInterrupted turns into
        /// "crash".
        /// </summary>
        public string endReason;    // save_exit | death | completed | left | app_quit | quit | crash | null
        public string multiplayer;
        public string gameVersion;
        public bool rejoined;       // this session continued a left multiplayer run
    }

    internal sealed class LayerVisit
    {
        public int ordinal;
        public int layer;
        public int loop;
        public string title;
        public string modifier;             // the layer's prefix text
        public string modifierDescription;
        public int session;
        public double enterRunTime;
        public double? exitRunTime;
        public string enterUtc;
        public string exit;                 // descended | saved | died | completed | left | quit
        public MapInfo map;
    }

    internal sealed class MapInfo
    {
        public string file;
        public int width;
        public int height;
        public bool liquids;
    }

    internal sealed class DeathRef
    {
        public int index;
        public string file;
        public double runTime;
        public string utc;
        public string cause;                // the primary cause from the death report
        public bool revived;                // multiplayer
    }

    internal sealed class EndingInfo
    {
        public double runTime;
        public string utc;
        public List<string> receipt;
    }

    // ---- The run folder and the ndjson files in it ----

    internal sealed class RunStore : IDisposable
    {
        /// <summary>
        /// Folder of this run, RunsRoot joined with the run id.
        /// </summary>
        public readonly string Dir;
        public readonly RunInfo Info;

        /// <summary>
        /// Writer for the current session file; it is null before BeginSession and after EndSession
        /// or Dispose, and then WriteLine drops records.
        /// </summary>
        StreamWriter _stream;
        /// <summary>
        /// Reused by the sample, position and limb writers; each clears it with Length = 0 before
        /// building one line, so no text carries over between lines.
        /// </summary>
        readonly StringBuilder _sb = new StringBuilder(1024);
        public SessionInfo Session { get; private set; }

        /// <summary>
        /// Private, so instances come only from Create or Open.
        /// </summary>
        RunStore(string dir, RunInfo info)
        {
            Dir = dir;
            Info = info;
        }

        public static string RunsRoot
        {
            get
            {
                var p = Path.Combine(Plugin.DataDir, "runs");
                // CreateDirectory does nothing if the folder exists, so every read of this
                // property makes sure the folder is there.
                Directory.CreateDirectory(p);
                return p;
            }
        }

        public static string NewRunId()
        {
            // Local time to the second, a dash, then the first 6 hex digits of a GUID in N format,
            // so ids made in the same second still differ and their ordinal order follows creation
            // time; FindRejoinRun relies on that order.
            return DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        public static RunStore Create(RunInfo info)
        {
            // Creates only the folder; run.json appears on the first SaveInfo and the session file
            // on BeginSession.
            var dir = Path.Combine(RunsRoot, info.runId);
            Directory.CreateDirectory(dir);
            return new RunStore(dir, info);
        }

        public static RunStore Open(string runId)
        {
            var dir = Path.Combine(RunsRoot, runId);
            var json = Path.Combine(dir, "run.json");
            // Returns null when the folder has no run.json, when the file can't be read or parsed,
            // or when it holds a JSON null.
            if (!File.Exists(json))
                return null;
            try
            {
                var info = JsonConvert.DeserializeObject<RunInfo>(File.ReadAllText(json));
                return info == null ? null : new RunStore(dir, info);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(Plugin.Redact($"Could not read {json}: {e.Message}"));
                return null;
            }
        }

        public void BeginSession(double runTime, bool resumed, string multiplayer)
        {
            // Example: with two sessions already recorded, idx is 3 and the file is
            // session-003.ndjson.
            int idx = Info.sessions.Count + 1;
            Session = new SessionInfo
            {
                index = idx,
                file = string.Format("session-{0:000}.ndjson", idx),
                startUtc = DateTime.UtcNow.ToString("o"),
                startRunTime = runTime,
                endRunTime = runTime,
                resumed = resumed,
                multiplayer = multiplayer
            };
            // The session joins Info before its file opens, and endRunTime equals startRunTime
            // until EndSession sets it.
            Info.sessions.Add(Session);
            // Append mode keeps earlier lines if the file already exists, and FileShare.ReadWrite
            // lets other processes read the file while it is open.
            var fs = new FileStream(Path.Combine(Dir, Session.file), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // No byte order mark is written, so the file is plain UTF-8 and every line parses as
            // JSON.
            _stream = new StreamWriter(fs, new System.Text.UTF8Encoding(false));
        }

        public void EndSession(double runTime, string reason)
        {
            // Does nothing if no session was ever begun.
            if (Session == null)
                return;
            Session.endRunTime = runTime;
            Session.endUtc = DateTime.UtcNow.ToString("o");
            Session.endReason = reason;
            // Flushes before closing so buffered lines reach the file, then saves run.json with
            // the session's end fields.
            Flush();
            _stream?.Dispose();
            _stream = null;
            SaveInfo();
        }

        // ---- Writing ----

        public void WriteLine(string json)
        {
            if (_stream == null)
                return;
            // Writes '\n' itself rather than calling WriteLine, which would add
            // Environment.NewLine (CR LF on Windows), so each record ends with a single LF.
            _stream.Write(json);
            _stream.Write('\n');
        }

        public void WriteRecord(object record) => WriteLine(Json.Serialize(record));

        /// <summary>
        /// Builds the line by hand as {"k":"s","t":run time,"u":Json.UnixMs(),"l":layer
        /// ordinal,"d":depth,"v":[values]}, with the numbers formatted by Json.AppendNumber.
        /// </summary>
        public void WriteSample(double rt, int layerOrdinal, float depth, float[] values)
        {
            _sb.Length = 0;
            _sb.Append("{\"k\":\"s\",\"t\":"); Json.AppendNumber(_sb, rt);
            _sb.Append(",\"u\":").Append(Json.UnixMs());
            _sb.Append(",\"l\":").Append(layerOrdinal);
            _sb.Append(",\"d\":"); Json.AppendNumber(_sb, depth);
            _sb.Append(",\"v\":[");
            for (int i = 0; i < values.Length; i++)
            {
                // A comma goes before every element but the first, so two values give two
                // comma-separated entries and an empty array gives "v":[].
                if (i > 0)
                    _sb.Append(',');
                Json.AppendNumber(_sb, values[i]);
            }
            _sb.Append("]}");
            WriteLine(_sb.ToString());
        }

        public void WritePosition(double rt, int layerOrdinal, float x, float y)
        {
            _sb.Length = 0;
            _sb.Append("{\"k\":\"p\",\"t\":"); Json.AppendNumber(_sb, rt);
            _sb.Append(",\"l\":").Append(layerOrdinal);
            // Rounded to one decimal and written with the invariant culture, so the separator is
            // always a dot; 12.34 gives 12.3, and 5.04 gives 5 because "0.#" drops a zero decimal.
            _sb.Append(",\"x\":").Append(Math.Round(x, 1).ToString("0.#", CultureInfo.InvariantCulture));
            _sb.Append(",\"y\":").Append(Math.Round(y, 1).ToString("0.#", CultureInfo.InvariantCulture));
            _sb.Append('}');
            WriteLine(_sb.ToString());
        }

        public void WriteLimbSample(double rt, List<float[]> limbs)
        {
            _sb.Length = 0;
            _sb.Append("{\"k\":\"L\",\"t\":"); Json.AppendNumber(_sb, rt);
            _sb.Append(",\"v\":[");
            for (int i = 0; i < limbs.Count; i++)
            {
                if (i > 0)
                    _sb.Append(',');
                // Each float array becomes a nested array in list order, so two limbs of three
                // values give "v":[[a,b,c],[d,e,f]].
                _sb.Append('[');
                var row = limbs[i];
                for (int j = 0; j < row.Length; j++)
                {
                    if (j > 0)
                        _sb.Append(',');
                    Json.AppendNumber(_sb, row[j]);
                }
                _sb.Append(']');
            }
            _sb.Append("]}");
            WriteLine(_sb.ToString());
        }

        public void Flush()
        {
            // A failed flush is logged, not thrown, so recording goes on.
            try { _stream?.Flush(); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write the session file to disk: " + Plugin.Redact(e.Message)); }
        }

        public void SaveInfo()
        {
            // updatedUtc is set even when the write that follows fails.
            Info.updatedUtc = DateTime.UtcNow.ToString("o");
            try { Json.WriteFileAtomic(Path.Combine(Dir, "run.json"), Info); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write run.json: " + e.Message); }
        }

        public void WriteSideFile(string name, object o)
        {
            // Side files go into the run folder under the given name; failures are logged, not
            // thrown.
            try { Json.WriteFileAtomic(Path.Combine(Dir, name), o); }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not write {name}: {e.Message}"); }
        }

        public void Dispose()
        {
            // Closes the session file without setting end fields or saving run.json; only
            // EndSession does those.
            Flush();
            _stream?.Dispose();
            _stream = null;
        }

        public static string FindRejoinRun(CharacterInfo c)
        {
            // Multiplayer: the newest stored run of this character that was left.
            if (c == null || c.specimenId == 0)
                return null;
            // The match with the highest ordinal run id wins, which for ids from NewRunId is the
            // newest run.
            string best = null;
            try
            {
                // Folders without a readable run.json are skipped one by one; an error while
                // listing the folders is logged and yields null.
                foreach (var dir in Directory.GetDirectories(RunsRoot))
                {
                    var json = Path.Combine(dir, "run.json");
                    if (!File.Exists(json))
                        continue;
                    RunInfo ri;
                    try { ri = JsonConvert.DeserializeObject<RunInfo>(File.ReadAllText(json)); }
                    catch { continue; }
                    if (ri == null || ri.status != "left")
                        continue;
                    var rc = ri.character;
                    // Firmware is not part of this match.
                    if (rc == null || rc.specimenId != c.specimenId || rc.type != c.type ||
                        rc.height != c.height || rc.age != c.age)
                        continue;
                    if (ri.runId == null)
                        continue;
                    if (best == null || string.CompareOrdinal(ri.runId, best) > 0)
                        best = ri.runId;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not look for a multiplayer run to continue: " + e.Message);
            }
            return best;
        }

        public static void MarkStaleRunsInterrupted()
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(RunsRoot))
                {
                    var json = Path.Combine(dir, "run.json");
                    if (!File.Exists(json))
                        continue;
                    RunInfo ri;
                    try { ri = JsonConvert.DeserializeObject<RunInfo>(File.ReadAllText(json)); }
                    catch { continue; }
                    // A run whose run.json still says "active" is rewritten as interrupted, with a
                    // fixed detail text.
                    if (ri == null || ri.status != "active")
                        continue;
                    ri.status = "interrupted";
                    ri.statusDetail = "Game closed unexpectedly";
                    // Only the last session is touched, and only when it has no end reason; an
                    // empty sessions list leaves the sessions as they are.
                    var last = ri.sessions.Count > 0 ? ri.sessions[ri.sessions.Count - 1] : null;
                    if (last != null && last.endReason == null)
                        last.endReason = "crash";
                    // Rewrites the file in place with the new status; updatedUtc is not changed
                    // here.
                    Json.WriteFileAtomic(json, ri);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not check for runs that did not end: " + e.Message);
            }
        }
    }
}
