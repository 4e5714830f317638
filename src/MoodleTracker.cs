/*
 * Mirrors the game's moodle list and reports how it changes during a recording. A rebuild is
 * bracketed by BeginUpdate and EndUpdate, with Add collecting each moodle, keyed by icon, into a
 * fresh set. EndUpdate swaps that set in as current and compares it with the previous one. It then
 * emits on, change and off events, except on the first completed rebuild, which emits one snapshot
 * instead. Reset clears all of this state.
 */
using System.Collections.Generic;
using System.Linq;
namespace CasualtiesAnalyzer
{
    internal static class MoodleTracker
    {
        internal struct MoodleState
        {
            public string icon;
            public int intensity;
            public string name;
            public string desc;
            public bool critical;
        }

        private static bool _collecting;
        /// <summary>
        /// Keyed by icon, so two moodles with the same icon in one rebuild leave only the later
        /// one.
        /// </summary>
        private static Dictionary<string, MoodleState> _building = new Dictionary<string, MoodleState>();
        private static Dictionary<string, MoodleState> _current = new Dictionary<string, MoodleState>();
        /// <summary>
        /// Set by the first rebuild seen while recording; Reset clears it so the next recording
        /// starts with a snapshot.
        /// </summary>
        private static bool _hasBaseline;

        public static void Reset()
        {
            _current.Clear(); _building.Clear(); _hasBaseline = false; _collecting = false;
        }

        public static void BeginUpdate()
        {
            _collecting = true;
            _building = new Dictionary<string, MoodleState>();
        }

        public static void Add(int intensity, string icon, string name, string desc, bool critical)
        {
            // Calls outside a Begin/End bracket are ignored, and a null icon cannot serve as the
            // key.
            if (!_collecting || icon == null) return;
            _building[icon] = new MoodleState
            {
                icon = icon, intensity = intensity,
                name = Json.StripTags(name), desc = Json.StripTags(desc), critical = critical,
            };
        }

        public static void EndUpdate()
        {
            if (!_collecting) return;
            _collecting = false;
            // The swap happens even when not recording, so later comparisons always run against
            // the latest rebuild.
            var before = _current;
            _current = _building;
            _building = new Dictionary<string, MoodleState>();

            var rec = RunRecorder.Instance;
            if (rec == null || !rec.IsRecording) return;

            if (!_hasBaseline)
            {
                _hasBaseline = true;
                if (_current.Count > 0)
                    rec.Emit("moodle", "moodle_snapshot",
                        "Moodles: " + string.Join(", ", _current.Values.Select(m => m.name)),
                        new Dictionary<string, object> { ["moodles"] = Current() });
                return;
            }

            foreach (var kv in _current)
            {
                if (!before.TryGetValue(kv.Key, out var old))
                    rec.Emit("moodle", "moodle_on", kv.Value.name, Data(kv.Value));
                else if (old.name != kv.Value.name || old.critical != kv.Value.critical)
                {
                    var d = Data(kv.Value); d["from"] = old.name;
                    rec.Emit("moodle", "moodle_change", $"{old.name} → {kv.Value.name}", d);
                }
            }
            foreach (var kv in before)
                if (!_current.ContainsKey(kv.Key))
                    rec.Emit("moodle", "moodle_off", $"{kv.Value.name} ended", Data(kv.Value));
        }

        private static Dictionary<string, object> Data(MoodleState m) => new Dictionary<string, object>
        {
            ["icon"] = m.icon, ["intensity"] = m.intensity, ["name"] = m.name,
            ["desc"] = m.desc, ["critical"] = m.critical,
        };

        /// <summary>
        /// Returns a fresh copy each call, built from the current set.
        /// </summary>
        public static List<Dictionary<string, object>> Current() =>
            _current.Values.Select(Data).ToList();
    }
}
