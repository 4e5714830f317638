/*
 * Keeps a short list of links from a saved character to the run it was recorded in, stored in one
 * JSON file in the game's persistent data folder, so that a loaded save continues that run.
 * Remember stores one link per run and per character. TakeLoaded finds and removes the link for a
 * loaded character, but it only answers after NoteWorldStart has set a flag, and it clears that
 * flag on every call. ReadLinks accepts a list file or an older single-object file, and WriteLinks
 * deletes the file rather than write an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CasualtiesAnalyzer
{
    internal sealed class SaveLinkInfo
    {
        public string runId;
        public int cId;
        public int cHeight;
        public int cAge;
        public int cVer;
        public int character;
        public double runTime;
        public string savedUtc;
    }

    internal static class SaveLink
    {
        const string LinkFileName = "casualtiesanalyzer_save.json";

        /// <summary>
        /// When set, this path replaces the default one.
        /// </summary>
        internal static string LinkFilePathOverride;

        static string LinkFilePath => LinkFilePathOverride ?? System.IO.Path.Combine(Application.persistentDataPath, LinkFileName);

        /// <summary>
        /// Upper bound on stored links; the oldest links beyond it are dropped.
        /// </summary>
        const int MaxLinks = 20;

        public static void Remember(string runId, double runTime, CharacterInfo c)
        {
            // A specimenId of 0 counts as missing here, just as Matches never matches it.
            if (runId == null || c == null || c.specimenId == 0)
            {
                Plugin.Log.LogWarning("Could not write the save link: the character details are missing.");
                return;
            }
            try
            {
                List<SaveLinkInfo> links;
                try
                {
                    links = ReadLinks();
                }
                catch (Newtonsoft.Json.JsonException e)
                {
                    // A damaged file must not stop the link of a run that has
                    // just ended from being written. Keep the damaged file as
                    // ".bad" so the links it held are not lost.
                    Plugin.Log.LogWarning("The save link file is damaged. Kept it as " +
                        LinkFileName + ".bad and started a new one: " + Plugin.Redact(e.Message));
                    // Copies with overwrite, so only the latest damaged file is kept; a failed
                    // copy is ignored.
                    try { System.IO.File.Copy(LinkFilePath, LinkFilePath + ".bad", true); } catch { }
                    links = new List<SaveLinkInfo>();
                }
                // Drops any older link for this run and any for this character, so each run and
                // each character has at most one link, and the new link goes at the end.
                links.RemoveAll(p => p.runId == runId || Matches(p, c));
                links.Add(new SaveLinkInfo
                {
                    runId = runId,
                    cId = c.specimenId,
                    cHeight = c.height,
                    cAge = c.age,
                    cVer = c.firmware,
                    character = c.type,
                    runTime = runTime,
                    savedUtc = DateTime.UtcNow.ToString("o")
                });
                // Links stay in insertion order, so trimming the front drops the oldest: with 22
                // links, the first 2 go and 20 remain.
                if (links.Count > MaxLinks)
                    links.RemoveRange(0, links.Count - MaxLinks);
                WriteLinks(links);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write the save link file: " + Plugin.Redact(e.Message));
            }
        }

        // Called when a world starts.
        static bool _worldStarted;
        public static void NoteWorldStart()
        {
            var rr = RunRecorder.Instance;
            // A world start for the world already being recorded doesn't count as a load.
            if (rr != null && rr.IsRecording && WorldGeneration.world == rr.RecordingWorld)
                return;

            _worldStarted = true;
        }

        public static SaveLinkInfo TakeLoaded(CharacterInfo c)
        {
            // The flag is read and cleared on every call, so one world start answers at most one
            // TakeLoaded.
            bool worldStarted = _worldStarted;
            _worldStarted = false;
            // Null means this is not a loaded save; a result with a null runId means a loaded save
            // with no link, to be recorded as a new run.
            if (!worldStarted || !SaveSystem.loadedRun || c == null)
                return null;
            var result = new SaveLinkInfo
            {
                cId = c.specimenId,
                cHeight = c.height,
                cAge = c.age,
                cVer = c.firmware,
                character = c.type
            };
            try
            {
                var links = ReadLinks();
                // Takes the first match in list order; Remember keeps at most one link per
                // character.
                int i = links.FindIndex(p => p.runId != null && Matches(p, c));
                if (i >= 0)
                {
                    result.runId = links[i].runId;
                    result.runTime = links[i].runTime;
                    result.savedUtc = links[i].savedUtc;
                    // The link is used only once: it is removed and the file rewritten, or deleted
                    // if this was the last link.
                    links.RemoveAt(i);
                    WriteLinks(links);
                }
                else
                {
                    // A save written before the analyzer is installed, or
                    // the save link file was lost. Not an error; just not a resume.
                    Plugin.Log.LogInfo("No save link matches the loaded character. Recording this save as a new run.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the save link file: " + Plugin.Redact(e.Message));
            }
            return result;
        }

        static bool Matches(SaveLinkInfo l, CharacterInfo c)
        {
            return c.specimenId != 0 && l.cId == c.specimenId && l.cHeight == c.height &&
                l.cAge == c.age && l.cVer == c.firmware && l.character == c.type;
        }

        // ---- The file: { "links": [ ... ] }, an older single object, or none at all ----

        static List<SaveLinkInfo> ReadLinks()
        {
            var result = new List<SaveLinkInfo>();
            if (!System.IO.File.Exists(LinkFilePath))
                return result;

            JObject root;
            // DateParseHandling.None keeps savedUtc as the stored text instead of turning it into
            // a date; a malformed file throws a JsonException, which Remember catches.
            using (var jr = new Newtonsoft.Json.JsonTextReader(new StringReader(System.IO.File.ReadAllText(LinkFilePath))) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                root = Newtonsoft.Json.Linq.JToken.ReadFrom(jr) as JObject;
            var arr = root?["links"] as JArray;
            if (arr != null)
            {
                foreach (var tok in arr)
                {
                    var l = tok.ToObject<SaveLinkInfo>();
                    if (l != null)
                        result.Add(l);
                }
            }
            else if (root?["runId"] != null)
            {
                // Older format: the whole file is one link, accepted only when it has a runId.
                var l = root.ToObject<SaveLinkInfo>();
                if (l != null)
                    result.Add(l);
            }
            return result;
        }

        static void WriteLinks(List<SaveLinkInfo> links)
        {
            // Nothing left: leave nothing behind, not an empty list.
            if (links.Count == 0)
            {
                if (System.IO.File.Exists(LinkFilePath))
                    System.IO.File.Delete(LinkFilePath);
                return;
            }
            // Always writes the list format, so an older single-object file is replaced on the
            // next write.
            Json.WriteFileAtomic(LinkFilePath, new Dictionary<string, object> { ["links"] = links });
        }
    }
}
