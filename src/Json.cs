/*
 * Shared JSON helpers: two serializer settings, rounding of numbers before they are serialized,
 * markup stripping, hand-written number output, an atomic file write and a millisecond clock.
 */
using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace CasualtiesAnalyzer
{
    internal static class Json
    {
        /// <summary>
        /// Compact output for Serialize: nulls are dropped, and NaN or infinity is written as a
        /// symbol.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.Symbol,
        };

        public static readonly JsonSerializerSettings Pretty = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        /// <summary>Round numbers before they reach the serializer (keeps files small and stable).</summary>
        public static object Num(float v, int decimals = 3)
        {
            // NaN and infinity become null; other values round to the given decimals, so 0.1f,
            // which widens to 0.100000001490116, comes back as 0.1.
            if (float.IsNaN(v) || float.IsInfinity(v)) return null;
            return Math.Round(v, decimals);
        }

        static readonly System.Text.RegularExpressions.Regex TagRegex =
            new System.Text.RegularExpressions.Regex("<[^>]*>", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Removes anything between angle brackets and trims, so &lt;b&gt;Low oxygen&lt;/b&gt;
        /// becomes Low oxygen.
        /// </summary>
        public static string StripTags(string s) => string.IsNullOrEmpty(s) ? s : TagRegex.Replace(s, "").Trim();

        public static string Serialize(object o) => JsonConvert.SerializeObject(o, Settings);

        public static void AppendNumber(StringBuilder sb, float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) { sb.Append("null"); return; }
            // Rounds to three decimals, drops trailing zeros and always uses a dot: 2.50f writes
            // 2.5 and 3f writes 3.
            sb.Append(Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture));
        }

        public static void AppendNumber(StringBuilder sb, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) { sb.Append("null"); return; }
            sb.Append(Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>Atomic write: temp file + rename, so a reader never sees a half-written file.</summary>
        public static void WriteFileAtomic(string path, object o)
        {
            var tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonConvert.SerializeObject(o, Pretty), new UTF8Encoding(false));
            // File.Replace needs an existing target, so a first write moves the temp file into
            // place instead.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null);
            else System.IO.File.Move(tmp, path);
        }

        public static long UnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
