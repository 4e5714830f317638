/*
 * Holds a fixed table of danger conditions, each a key, a display label and a predicate over a
 * Body, and a wrapper that tests one predicate without letting an exception escape. Callers go
 * through SafeActive, so a predicate that fails on a body reads as inactive and a scan over Danger
 * carries on.
 */
using Newtonsoft.Json;

namespace CasualtiesAnalyzer
{
    // A body state that counts as one of the "reasons" a casualty happened. Each is a predicate over the
    // casualty body's final state.
    internal sealed class DangerCondition
    {
        /// <summary>
        /// Every Key in the Danger table is distinct and lower-case, while Label holds the readable
        /// text.
        /// </summary>
        public readonly string Key;
        public readonly string Label;
        /// <summary>
        /// Active may throw, for example on a null body, which is why SafeActive wraps it.
        /// </summary>
        public readonly System.Func<Body, bool> Active;
        public DangerCondition(string key, string label, System.Func<Body, bool> active)
        {
            Key = key;
            Label = label;
            Active = active;
        }
    }

    internal static class Conditions
    {
        // A condition that throws just counts as not active.
        public static bool SafeActive(DangerCondition c, Body b)
        {
            // Any exception is caught, so a null condition or a null body gives false: a null b
            // fails on its first field read.
            try
            {
                return c.Active.Invoke(b);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The conditions are independent, and several can hold at once, though the paired
        /// temperature and blood pressure bounds exclude each other. For severe bleeding, a bleed
        /// speed of 0.05 with 35 blood volume fails the first test, since 0.05 is not above 0.134,
        /// but passes the second. With 50 blood volume it is not active.
        /// </summary>
        public static readonly DangerCondition[] Danger = new DangerCondition[]
        {
            new DangerCondition("severe_bleeding", "Severe bleeding", b =>
                b.totalBleedSpeed > 0.134f || (b.totalBleedSpeed > 0.02f && b.bloodVolume < 40f)),
            new DangerCondition("not_breathing", "Not breathing", b => b.breathing == false),
            new DangerCondition("starving", "Starving", b => b.hunger < 10f),
            new DangerCondition("dehydrated", "Dehydration", b => b.thirst < 10f),
            new DangerCondition("water_intoxication", "Water intoxication", b =>
                b.thirst > 175f && b.brainHealth < 50f),
            new DangerCondition("septic_shock", "Septic shock", b => b.septicShock > 75f),
            new DangerCondition("hyperthermia", "Hyperthermia", b => b.temperature > 41f),
            new DangerCondition("hypothermia", "Hypothermia", b => b.temperature < 29f),
            new DangerCondition("radiation", "Radiation sickness", b => b.radiationSickness > 60f),
            new DangerCondition("fibrillation", "Fibrillation", b =>
                b.fibrillationProgress > 1f && b.fibrillationRising == true),
            new DangerCondition("hypotension", "Hypotension", b => b.bloodPressure < 80f),
            new DangerCondition("hypertension", "Hypertension", b => b.bloodPressure > 170f),
            new DangerCondition("hypoxia", "Hypoxia", b => b.bloodOxygen < 65f),
            new DangerCondition("embolism", "Pulmonary embolism", b => b.hasPulmonaryEmbolism == true),
            new DangerCondition("stroke", "Stroke", b => b.strokeAmount > 50f),
            new DangerCondition("cardiac_arrest", "Cardiac arrest", b => b.inCardiacArrest == true),
            new DangerCondition("brain_dying", "Brain dying", b => b.brainDying == true),
        };
    }
}
