/*
 * The body's vital numbers, read the same way for every vitals sample, the meta record and the
 * death report. Keys gives their names in order, Read gives their values in that order with NaN
 * for one that cannot be read, and ReadNamed gives each name with its rounded value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CasualtiesAnalyzer
{
    internal static class Vitals
    {
        private static readonly (string key, Func<Body, float> read)[] Readers =
        {
            ("brainHealth", b => b.brainHealth),
            ("bloodVolume", b => b.bloodVolume),
            ("bloodOxygen", b => b.bloodOxygen),
            ("bloodPressure", b => b.bloodPressure),
            ("temperature", b => b.temperature),
            ("hunger", b => b.hunger),
            ("thirst", b => b.thirst),
            ("totalBleedSpeed", b => b.totalBleedSpeed),
            ("septicShock", b => b.septicShock),
            ("radiationSickness", b => b.radiationSickness),
            ("strokeAmount", b => b.strokeAmount),
            ("fibrillationProgress", b => b.fibrillationProgress),
            ("internalBleeding", b => b.internalBleeding),
            ("hemothorax", b => b.hemothorax),
        };

        public static readonly string[] Keys = Readers.Select(r => r.key).ToArray();

        public static float[] Read(Body body)
        {
            var values = new float[Readers.Length];
            for (var i = 0; i < Readers.Length; i++)
            {
                // One value that cannot be read must not lose the rest of the sample.
                try { values[i] = Readers[i].read(body); }
                catch { values[i] = float.NaN; }
            }
            return values;
        }

        public static Dictionary<string, object> ReadNamed(Body body)
        {
            var values = Read(body);
            var named = new Dictionary<string, object>();
            for (var i = 0; i < Keys.Length; i++) named[Keys[i]] = Json.Num(values[i]);
            return named;
        }
    }
}
