/*
 * Turns a DeathContext snapshot into a nested dictionary of plain values that describes one death.
 * Analyze reads brain-damage totals and hits from DamageAttribution over several time windows. It
 * then settles the primary cause through checks tried in a fixed order, and each check runs only
 * while no earlier one has set a cause. Contributing factors come from recent danger conditions,
 * the live limbs of the body and the acute damage sources of the last three minutes. Underlying,
 * KilledBy and InSentence turn condition keys and source labels into readable cause text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CasualtiesAnalyzer
{
    /// <summary>Snapshot of game state taken on death.</summary>
    internal sealed class DeathContext
    {
        public Body body;                       // for live limb reads in builders only
        public string runId;
        public int deathIndex;
        public double runTime;
        public int layerOrdinal;
        public int layer;
        public string layerTitle;
        public float depthMeters;
        public HashSet<string> activeConditions;
        /// <summary>
        /// Run-time at which each condition key was last active; RecentlyActive compares it with
        /// runTime, and any key found here is included in the dangerConditions output.
        /// </summary>
        public Dictionary<string, double> conditionLastActive;
        /// <summary>
        /// Run-time of the implant explosion, or null when there was none; a value within 20
        /// seconds of runTime makes self-destruct the cause.
        /// </summary>
        public double? selfDestructAt;
        public double brainHealthyAt;           // last run-time when brain damage rate was tiny
        public List<object> recentEvents;
        public List<Dictionary<string, object>> moodles;
    }

    internal static class DeathAnalyzer
    {
        const string BloodLoss = "Blood loss", Drowning = "Drowning";
        public const float BrainHealthyLevel = 95f;

        public static Dictionary<string, object> Analyze(DeathContext c)
        {
            var b = c.body;
            const double WindowMarginSeconds = 5.0;
            const double MinWindowSeconds = 10.0;
            // The window reaches back to the last healthy-brain time plus a 5-second margin, is
            // clamped to 10..900 seconds and is rounded: with runTime 1000, a brainHealthyAt of
            // 900 gives 105 s, one of 998 gives 7 s raised to 10, and one of 0 is capped at 900.
            double windowSeconds = Math.Round(Math.Min(900.0, Math.Max(MinWindowSeconds, c.runTime - c.brainHealthyAt + WindowMarginSeconds)));

            var finalTotals = DamageAttribution.TotalsInWindow(windowSeconds);       // what killed, this window
            // The 3-minute totals feed the outside contributors, and the 10-second tail tests for
            // a single killing blow.
            var recentTotals = DamageAttribution.TotalsInWindow(60.0 * 3);
            var tailTotals = DamageAttribution.TotalsInWindow(MinWindowSeconds);
            var recentHits = DamageAttribution.HitsInWindow(60.0 * 3);
            float brainSum = finalTotals.Sum(s => s.brain);
            float brainTail = tailTotals.Sum(s => s.brain);

            string primary = null, mechanism = null;
            string confidence = "low";
            // 1. Explosion?
            if (c.selfDestructAt != null && c.runTime - c.selfDestructAt.Value < 20)
            {
                // A self-destruct less than 20 seconds before death overrides every damage-based
                // check below, since those run only while primary is still null.
                primary = "Self-destruct";
                mechanism = "The implant exploded";
                confidence = "high";
            }
            // 2. Single huge acute hit just before death?
            if (primary == null && brainTail > 0)
            {
                var acute = tailTotals.Where(s => s.acute).OrderByDescending(s => s.brain).FirstOrDefault();
                // Wins only with at least 15 brain damage and at least half the tail total: 15 of
                // a 20-point tail qualifies, but 15 of a 40-point tail falls through to step 3.
                if (acute != null && acute.brain >= 15 && acute.brain >= brainTail * 0.5f)
                {
                    primary = KilledBy(acute.label);
                    mechanism = "One large brain injury";
                    confidence = "high";
                }
            }
            // 3. Otherwise: the largest slice of the window's brain damage.
            if (primary == null && brainSum > 0.5f)
            {
                // The brainSum > 0.5 check guarantees the list is not empty; the first entry is
                // taken as the largest source, so the list must come sorted by brain damage,
                // largest first.
                var top = finalTotals[0];
                // Confidence is medium only when one source holds over 60% of the window: 7 of 10
                // points gives medium, 6 of 10 stays low.
                confidence = top.brain / brainSum > 0.6f ? "medium" : "low";
                if (top.acute) { primary = KilledBy(top.label); mechanism = "Many brain injuries"; }
                else
                {
                    mechanism = top.label;
                    switch (top.label)
                    {
                        // Unmistakable on their own - these never cause other brain damage.
                        case DamageAttribution.TooHot: case DamageAttribution.TooMuchWater:
                        case DamageAttribution.Stroke: case DamageAttribution.Radiation:
                            primary = top.label; break;
                        default:
                            // Everything else is a symptom: blame the underlying condition if there is one.
                            primary = Underlying(b, (k, s) => RecentlyActive(c, k, s)) ?? top.label;
                            break;
                    }
                }
            }
            // 4. Nothing attributable (death happened mid-window after the damage stopped).
            if (primary == null)
            {
                // Reached when the window holds at most 0.5 brain damage and no explosion or acute
                // blow was found, so the body's state alone decides.
                primary = Underlying(b, (k, s) => RecentlyActive(c, k, s)) ?? "Unknown";
                mechanism = mechanism ?? "Brain death";
            }

            // ---------------------------------------------------------------- Contributing (bodily)

            var contributing = new List<string>();
            // Lists conditions active at death or seen in the last 120 seconds, skipping the one
            // already named as primary (compared ignoring case); conditions no longer active get a
            // suffix.
            foreach (var d in Conditions.Danger)
            {
                bool during = RecentlyActive(c, d.Key, 120);
                if (!during) continue;
                if (string.Equals(d.Label, primary, StringComparison.OrdinalIgnoreCase)) continue;
                contributing.Add(d.Label + (c.activeConditions.Contains(d.Key) ? "" : " (in the last 2 minutes)"));
            }
            // Up to four limbs, heaviest bleed first; amounts of 0.01 or less are ignored.
            var bleeding = b.limbs.Where(l => l.totalBleedAmount > 0.01f).OrderByDescending(l => l.totalBleedAmount).Select(Limbs.DisplayName).Take(4).ToList();
            if (bleeding.Count > 0) contributing.Add("Bleeding from " + string.Join(", ", bleeding));
            int broken = b.limbs.Count(l => l.broken);
            if (broken > 0) contributing.Add(broken + " broken bone" + (broken == 1 ? "" : "s"));
            var gone = b.limbs.Where(l => l.dismembered).Select(Limbs.DisplayName).ToList();
            if (gone.Count > 0) contributing.Add("Lost limbs: " + string.Join(", ", gone));
            int inf = b.limbs.Count(l => l.infected);
            if (inf > 0) contributing.Add(inf + " infected limb" + (inf == 1 ? "" : "s"));

            // ---------------------------------------------------------------- Contributing (from outside)

            foreach (var s in recentTotals.Where(s => s.acute).Take(3))
            {
                string origin = s.label == DamageAttribution.SyncedHit ? "Hits synced from the host" : "Damage from " + InSentence(s.label);
                contributing.Add(origin + " in the last 3 minutes");
            }

            // ---------------------------------------------------------------- Event summary

            var survived = TimeSpan.FromSeconds(c.runTime);
            // Hours come from TotalHours so runs over a day keep counting: 3725 s prints 1:02:05.
            string summary = string.Format(
                "Died on layer {0}, {1:0} m deep, {2}:{3:00}:{4:00} into the run.",
                c.layer, c.depthMeters, (int)survived.TotalHours, survived.Minutes, survived.Seconds);

            var limbNames = b.limbs.Select(Limbs.DisplayName).ToArray();
            return new Dictionary<string, object>
            {
                ["formatVersion"] = 1,
                ["runId"] = c.runId, ["deathIndex"] = c.deathIndex,
                ["runTime"] = Math.Round(c.runTime, 2), ["utc"] = DateTime.UtcNow.ToString("o"),
                ["layer"] = new Dictionary<string, object> { ["ordinal"] = c.layerOrdinal, ["layer"] = c.layer, ["title"] = c.layerTitle },
                ["depthMeters"] = Json.Num(c.depthMeters, 1),
                ["cause"] = new Dictionary<string, object> { ["primary"] = primary, ["mechanism"] = mechanism, ["confidence"] = confidence, ["summary"] = summary },
                ["contributing"] = contributing,
                ["dangerConditions"] = Conditions.Danger.Where(d => c.activeConditions.Contains(d.Key) || c.conditionLastActive.ContainsKey(d.Key)).Select(d => new Dictionary<string, object>
                {
                    ["key"] = d.Key, ["label"] = d.Label,
                    ["activeAtDeath"] = c.activeConditions.Contains(d.Key),
                    ["lastActiveRunTime"] = c.conditionLastActive.TryGetValue(d.Key, out var lt) ? (object)Math.Round(lt, 1) : null,
                }).ToList(),
                ["brainDamage"] = new Dictionary<string, object>
                {
                    ["final"] = finalTotals.Select(TotalToDict).ToList(), ["finalSeconds"] = windowSeconds,
                    ["session"] = DamageAttribution.SessionTotalsSorted().Select(TotalToDict).ToList(),
                },
                ["recentHits"] = recentHits.OrderByDescending(h => h.t).Take(25).Select(h => HitToDict(h, limbNames)).ToList(),
                ["finalVitals"] = Vitals.ReadNamed(b),
                ["limbs"] = Limbs.Snapshot(b),
                ["moodles"] = c.moodles,
                ["recentEvents"] = c.recentEvents,
                ["receipt"] = null,
            };
        }

        /// <summary>
        /// True when the condition is active now or was last active no more than the given seconds
        /// before runTime; a key that was never recorded gives false.
        /// </summary>
        static bool RecentlyActive(DeathContext c, string key, double seconds)
        {
            if (c.activeConditions.Contains(key)) return true;
            return c.conditionLastActive.TryGetValue(key, out var last) && c.runTime - last <= seconds;
        }

        static string KilledBy(string label)
        {
            switch (label)
            {
                case "Console command": return "Killed by a console command";
                case DamageAttribution.SyncedHit: return "Killed by a hit synced from the host";
                default: return "Killed by " + InSentence(label);
            }
        }

        /// <summary>
        /// Lowers only the first letter so the label reads mid-sentence: Fall damage becomes fall
        /// damage, while a label opening with two capitals, or a null, empty or lower-case one, is
        /// kept as is.
        /// </summary>
        static string InSentence(string label) =>
            string.IsNullOrEmpty(label) || !char.IsUpper(label[0]) ? label
            : (label.Length > 1 && char.IsUpper(label[1])) ? label // keep abbreviations
            : char.ToLowerInvariant(label[0]) + label.Substring(1);

        /// <summary>
        /// Returns the condition most likely behind non-acute brain damage, or null. Checks run in
        /// priority order and the first match wins, so drowning beats blood loss and blood loss
        /// beats everything below.
        /// </summary>
        private static string Underlying(Body b, Func<string, double, bool> recently)
        {
            float opiates = 0f;
            // A missing or failing Painkillers read leaves opiates at 0, which rules out the
            // overdose branch.
            try { var p = b.GetComponent<Painkillers>(); if (p != null) opiates = p.opiateReception; } catch { }
            if (b.inWater && !b.hasGills && !b.hasScubaGear && b.bloodOxygen < 50) return Drowning;
            if (b.bloodVolume < 45 || recently("severe_bleeding", 120)) return BloodLoss;
            if (opiates > 90 && recently("not_breathing", 120)) return "Opiate overdose";
            if (recently("embolism", 120)) return Label("embolism");
            if (recently("septic_shock", 120)) return Label("septic_shock");
            if (recently("hypothermia", 120)) return Label("hypothermia");
            if (recently("hyperthermia", 120)) return Label("hyperthermia");
            if (b.hunger <= 1f) return "Starvation";
            if (b.thirst <= 1f) return "Dehydration";
            if (recently("radiation", 120)) return Label("radiation");
            if (recently("stroke", 120)) return Label("stroke");
            if (recently("fibrillation", 120) || recently("cardiac_arrest", 120)) return Label("cardiac_arrest");
            if (recently("not_breathing", 120)) return "Stopped breathing";
            if (recently("hypotension", 120)) return Label("hypotension");
            if (b.internalBleeding > 50 || b.hemothorax > 50) return "Internal bleeding";
            return null;
        }

        /// <summary>
        /// The key must exist in Conditions.Danger, since First throws when nothing matches.
        /// </summary>
        static string Label(string key) => Conditions.Danger.First(d => d.Key == key).Label;

        static Dictionary<string, object> TotalToDict(DamageAttribution.SourceTotal t) => new Dictionary<string, object>
        {
            ["label"] = t.label, ["acute"] = t.acute, ["brain"] = Json.Num(t.brain, 2), ["limb"] = Json.Num(t.limb, 1),
        };

        /// <summary>
        /// The skin and muscle arrays are read by the same index, so muscle must be at least as
        /// long as skin.
        /// </summary>
        internal static Dictionary<string, object> HitToDict(DamageAttribution.AcuteHit h, string[] limbNames)
        {
            var limbs = new List<Dictionary<string, object>>();
            for (int i = 0; i < h.skin.Length; i++)
            {
                var s = h.skin[i]; var m = h.muscle[i];
                if (s + m < 0.05f) continue;
                // An index beyond the known limb names is labelled by number, such as #12.
                limbs.Add(new Dictionary<string, object> { ["name"] = i < limbNames.Length ? limbNames[i] : "#" + i, ["skin"] = Json.Num(s, 1), ["muscle"] = Json.Num(m, 1) });
            }
            return new Dictionary<string, object>
            {
                ["t"] = Math.Round(h.t, 2), ["label"] = h.label, ["source"] = h.source,
                ["brain"] = Json.Num(h.brain, 2), ["total"] = Json.Num(h.Total, 1), ["limbs"] = limbs,
            };
        }
    }
}
