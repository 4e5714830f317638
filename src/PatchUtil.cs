/*
 * Helpers, plus Harmony patches that turn game calls into recorder events. Each event patch first
 * checks that the body or vomiter belongs to the recorded body, then emits through Safe so an
 * exception never escapes into the game's method. Saves are reported only while one of two flags
 * is set, one around SaveAndExit and one around a "saveandquit" console command. UseItem also sets
 * DamageAttribution.ItemContext for the span of the call.
 */
using System;
using System.Collections.Generic;

namespace CasualtiesAnalyzer
{
    internal static partial class PatchUtil
    {
        // Whether the body is the one the current recording follows.
        public static bool IsLocal(Body b)
        {
            // False when there is no recorder, it is not recording, or the body is null; the match
            // is by reference, not by value.
            var rec = RunRecorder.Instance;
            return rec != null && rec.IsRecording
                   && b != null && ReferenceEquals(b, rec.LocalBody);
        }

        /// <summary>
        /// Falls back from the stats' full name, with tags stripped, to the item's id, then to its
        /// object name; a null item gives "item".
        /// </summary>
        public static string ItemName(Item item)
        {
            if (item == null) return "item";
            try
            {
                var stats = item.Stats;
                if (stats != null && !string.IsNullOrEmpty(stats.fullName))
                    return Json.StripTags(stats.fullName);
            }
            catch { }
            return item.id ?? item.name;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(WorldGeneration), "SaveAndExit")]
    internal static class SaveAndExitPatch
    {
        /// <summary>
        /// True only while SaveAndExit runs; the finalizer clears it even if that method throws.
        /// </summary>
        internal static bool Active;
        static void Prefix() => Active = true;
        static void Finalizer() => Active = false;
    }

    [HarmonyLib.HarmonyPatch(typeof(ConsoleScript), "TryExecuteCommand")]
    internal static class SaveAndQuitCommandPatch
    {
        internal static bool Active;
        /// <summary>
        /// The old value is kept in __state and restored by the finalizer, so a command other than
        /// saveandquit leaves the flag as it was.
        /// </summary>
        static void Prefix(string[] args, out bool __state)
        {
            __state = Active;
            if (args != null && args.Length > 0
                && string.Equals(args[0], "saveandquit", StringComparison.OrdinalIgnoreCase))
                Active = true;
        }
        static void Finalizer(bool __state) => Active = __state;
    }

    [HarmonyLib.HarmonyPatch(typeof(SaveSystem), "SaveGame")]
    internal static class SaveGamePatch
    {
        static void Postfix()
        {
            // Ordinary saves are ignored; only saves made during save-and-exit or save-and-quit
            // reach the recorder.
            if (!SaveAndExitPatch.Active && !SaveAndQuitCommandPatch.Active) return;
            PatchUtil.Safe(() => RunRecorder.Instance?.OnGameSaved());
        }
    }

    // A loaded save starts a world; note it so the run can be linked to it.
    [HarmonyLib.HarmonyPatch(typeof(SaveSystem), "TryLoadGame")]
    internal static class TryLoadGamePatch
    {
        static void Postfix() => PatchUtil.Safe(SaveLink.NoteWorldStart);
    }

    // The game's own moodle list, collected while the game rebuilds it.
    [HarmonyLib.HarmonyPatch(typeof(MoodleManager), "UpdateMoodles")]
    internal static class UpdateMoodlesPatch
    {
        static void Prefix() => PatchUtil.Safe(MoodleTracker.BeginUpdate);
        static void Postfix() => PatchUtil.Safe(MoodleTracker.EndUpdate);
    }

    [HarmonyLib.HarmonyPatch(typeof(MoodleManager), "AddMoodle")]
    internal static class AddMoodlePatch
    {
        static void Prefix(int intensity, string icon, string name, string desc, bool critical)
        {
            PatchUtil.Safe(() => MoodleTracker.Add(intensity, icon, name, desc, critical));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.UseItem))]
    internal static class UseItemPatch
    {
        /// <summary>
        /// __state tells the postfix whether this call set the item context.
        /// </summary>
        static void Prefix(Body __instance, Item item, out bool __state)
        {
            __state = false;
            if (!PatchUtil.IsLocal(__instance)) return;
            __state = true;
            var name = PatchUtil.ItemName(item);
            // Set before the game's method runs, so anything the item does during the call can be
            // attributed to it.
            DamageAttribution.ItemContext = name;
            var id = item != null ? item.id : null;
            PatchUtil.Safe(() => RunRecorder.Instance.Emit("action", "use_item", "Used " + name,
                new Dictionary<string, object> { ["item"] = id, ["name"] = name }));
        }

        static void Postfix(bool __state) { if (__state) DamageAttribution.ItemContext = null; }
        /// <summary>
        /// Runs whether or not the method threw, so the context never outlives the call; returning
        /// the exception passes it on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception) { DamageAttribution.ItemContext = null; return __exception; }
    }

    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.WearWearable))]
    internal static class WearWearablePatch
    {
        static void Prefix(Body __instance, Item item)
        {
            if (!PatchUtil.IsLocal(__instance)) return;
            var name = PatchUtil.ItemName(item);
            PatchUtil.Safe(() => RunRecorder.Instance.Emit("action", "wear", "Put on " + name,
                new Dictionary<string, object>
                    { ["item"] = item != null ? item.id : null, ["name"] = name }));
        }
    }

    /// <summary>
    /// The explicit parameter types pick the (float, float, int) overload of Eat.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.Eat), new Type[] { typeof(float), typeof(float), typeof(int) })]
    internal static class EatPatch
    {
        static void Prefix(Body __instance, float hungerAmount)
        {
            if (!PatchUtil.IsLocal(__instance)) return;
            PatchUtil.Safe(() => RunRecorder.Instance.OnConsume("eat", hungerAmount));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.Drink))]
    internal static class DrinkPatch
    {
        static void Prefix(Body __instance, float amt)
        {
            if (!PatchUtil.IsLocal(__instance)) return;
            PatchUtil.Safe(() => RunRecorder.Instance.OnConsume("drink", amt));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Body), nameof(Body.TryLastStand))]
    internal static class LastStandPatch
    {
        internal struct State { public bool tried; public bool succeeded; }

        /// <summary>
        /// Captured for every body before the method runs; the local check happens in the postfix.
        /// </summary>
        static void Prefix(Body __instance, out State __state)
        {
            __state = new State { tried = __instance.triedRollingLastStand,
                                  succeeded = __instance.succesfullyRolledLastStand };
        }

        static void Postfix(Body __instance, State __state)
        {
            if (!PatchUtil.IsLocal(__instance)) return;
            // Only a flag that turned on during this call counts. For example, tried false→true
            // with succeeded still false gives "attempt failed", while a call on a body that had
            // already tried emits nothing.
            var successNow = __instance.succesfullyRolledLastStand && !__state.succeeded;
            var attemptNow = __instance.triedRollingLastStand && !__state.tried;
            if (!successNow && !attemptNow) return;
            PatchUtil.Safe(() => RunRecorder.Instance.Emit("condition", "last_stand",
                successNow ? "Last stand! Refused to die" : "Last stand attempt failed",
                new Dictionary<string, object> { ["success"] = successNow }));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Vomiter), nameof(Vomiter.Vomit))]
    internal static class VomitPatch
    {
        static void Prefix(Vomiter __instance)
        {
            var rec = RunRecorder.Instance;
            // Matches the recorded body's own vomiter instance, since this patch receives a
            // Vomiter rather than a Body.
            if (rec == null || !rec.IsRecording || rec.LocalBody == null
                || rec.LocalBody.vomiter != __instance) return;
            PatchUtil.Safe(() => rec.Emit("condition", "vomit", "Vomited"));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Vomiter), nameof(Vomiter.VomitBlood))]
    internal static class VomitBloodPatch
    {
        static void Prefix(Vomiter __instance)
        {
            var rec = RunRecorder.Instance;
            if (rec == null || !rec.IsRecording || rec.LocalBody == null
                || rec.LocalBody.vomiter != __instance) return;
            PatchUtil.Safe(() => rec.Emit("condition", "vomit_blood", "Vomited blood"));
        }
    }
}
