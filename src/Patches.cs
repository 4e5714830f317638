/*
 * Hooks three game methods with Harmony and passes speech, achievement unlock attempts and
 * self-destruct starts to the shared RunRecorder instance. Each hook does its work through
 * PatchUtil.Safe, so an exception is logged and does not reach the game method.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace CasualtiesAnalyzer
{
    // Shared error catching for the game patches. A failure in anything we add must never get in the game's way.
    internal static partial class PatchUtil
    {
        public static void Safe(Action action)
        {
            // Log?. stops a failure from throwing again before Awake has set the logger, and the
            // exception is swallowed either way.
            try { action(); } catch (Exception e) { Plugin.Log?.LogError("Error in the recording code: " + e); }
        }
    }

    // Speech.
    [HarmonyPatch(typeof(Talker), nameof(Talker.Talk), new Type[] { typeof(List<string>), typeof(Limb), typeof(bool), typeof(bool) })]
    internal static class TalkPatch
    {
        // The line itself is private, so the patch pulls it out of the object here.
        private static readonly AccessTools.FieldRef<Talker, string> CurrentString =
            AccessTools.FieldRefAccess<Talker, string>("currentString");

        // A postfix runs after Talk, so the private field is read as Talk left it.
        private static void Postfix(Talker __instance)
        {
            RunRecorder rec = RunRecorder.Instance;
            // Only the local player's speech is recorded.
            if (!Plugin.RecordSpeech.Value || rec == null || !rec.IsRecording)
            {
                return;
            }
            // Comparing talker references drops speech from every body other than the recorder's
            // local one.
            if (rec.LocalBody == null || rec.LocalBody.talker != __instance)
            {
                return;
            }
            PatchUtil.Safe(() => rec.OnSpeech(CurrentString(__instance)));
        }
    }

    // Achievements.
    [HarmonyPatch(typeof(SteamManager), "TryUnlockAchievement")]
    internal static class AchievementPatch
    {
        /// <summary>
        /// The prefix runs before the game's unlock method and sees every attempt, whatever its
        /// outcome; with no recorder it does nothing.
        /// </summary>
        private static void Prefix(string type)
        {
            PatchUtil.Safe(() => RunRecorder.Instance?.OnAchievement(type));
        }
    }

    // Death by self-destruct.
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.StartSelfDestruct))]
    internal static class SelfDestructPatch
    {
        private static void Prefix()
        {
            PatchUtil.Safe(() => RunRecorder.Instance?.OnSelfDestruct());
        }
    }
}
