/*
 * Tells the player on the main menu when a newer version of the add-on is out. The published
 * version file is fetched once, off the main thread, from the address the viewer's update check
 * uses. A version newer than this one and newer than the one hidden with
 * cu_analyzer_dismiss_update is shown as one line on every scene but the game's. A failed fetch
 * shows nothing and is logged at debug level.
 */
using System;
using System.Net;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CasualtiesAnalyzer
{
    internal static class UpdateCheck
    {
        /// <summary>
        /// The published version file. CASUALTIESANALYZER_VERSION_URL points it at another server,
        /// such as one on this machine.
        /// </summary>
        internal static string VersionUrl = Environment.GetEnvironmentVariable("CASUALTIESANALYZER_VERSION_URL")
            ?? "https://viewer-site.example/CasualtiesAnalyzer/version.txt";

        /// <summary>The version the main menu announces, or null when there is nothing to announce.</summary>
        internal static volatile string Announced;

        /// <summary>Runs off the main thread; only Announced is handed back.</summary>
        internal static void Fetch()
        {
            try
            {
                string text;
                using (var web = new WebClient())
                {
                    web.Headers[HttpRequestHeader.UserAgent] = Plugin.Name + "/" + Plugin.Version;
                    text = web.DownloadString(VersionUrl);
                }
                // Anything longer than a version number is not a version file.
                if (text.Length > 100 || !Version.TryParse(text.Trim(), out Version latest)) return;
                if (latest <= new Version(Plugin.Version)) return;
                if (Version.TryParse(Plugin.DismissedUpdate.Value, out Version dismissed) && latest <= dismissed) return;
                Announced = latest.ToString();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Could not check for an update: " + ex.Message);
            }
        }

        /// <summary>Hides the notice until a newer version comes out; false when nothing is announced.</summary>
        internal static bool Dismiss()
        {
            string version = Announced;
            if (version == null) return false;
            Plugin.DismissedUpdate.Value = version;
            Announced = null;
            return true;
        }
    }

    internal sealed class UpdateNotice : MonoBehaviour
    {
        /// <summary>Created on the first OnGUI call, because GUI.skin is only usable inside OnGUI.</summary>
        private GUIStyle _style;

        private void Start()
        {
            ThreadPool.QueueUserWorkItem(_ => UpdateCheck.Fetch());
        }

        private void OnGUI()
        {
            string version = UpdateCheck.Announced;
            if (version == null || SceneManager.GetActiveScene().name == "SampleScene") return;
            if (Event.current.type != UnityEngine.EventType.Repaint) return;

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { richText = true, wordWrap = false, fontSize = 14 };
            }
            var content = new GUIContent("<color=#ffd60aff>" + Plugin.Name + " " + version + " is out.</color> " +
                "<color=#ffffffaa>Type cu_analyzer_dismiss_update in the console to hide this.</color>");
            Vector2 size = _style.CalcSize(content);
            GUI.Label(new Rect(10f, Screen.height - size.y - 10f, size.x + 4f, size.y), content, _style);
        }
    }
}
