/*
 * Reads the multiplayer mod's state by reflection, so the game runs the same whether or not that
 * mod is present. Role resolves the mod's static network properties once and queries them on every
 * call. LimbImageBelongsTo finds the mod's per-picture tracker component by type name and reads
 * its limb field, caching the field.
 */
using System;
using System.Reflection;

namespace CasualtiesAnalyzer
{
    // The multiplayer mod, when installed: whether a session is running and
    // which role this game has in it. Read by name, through reflection.
    internal static class Multiplayer
    {
        /// <summary>
        /// Set at the start of Resolve, so a failed lookup is not retried; the properties then stay
        /// null and Role returns null.
        /// </summary>
        private static bool _resolved;
        private static PropertyInfo _isRunning, _isHost, _isClient;

        private const string LimbImageTracker = "WoundviewLimbImagePerPlayerTrackerComponent";

        public static bool TogetherInstalled =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("CasualtiesMP");

        /// <summary>
        /// Scans all loaded assemblies on every access.
        /// </summary>
        public static Assembly TogetherAssembly
        {
            get
            {
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "CasualtiesMP") return a;
                return null;
            }
        }

        private static void Resolve()
        {
            _resolved = true;
            try
            {
                var net = TogetherAssembly?.GetType("Together.Net");
                if (net == null) return;
                // Non-public members are included, so properties are found regardless of their
                // visibility.
                var flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic;
                _isRunning = net.GetProperty("IsRunning", flags);
                _isHost = net.GetProperty("IsHost", flags);
                _isClient = net.GetProperty("IsClient", flags);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not find the Together mod: " + e.Message);
            }
        }

        // "host", "client" or "server", or null when no session is running.
        public static string Role()
        {
            if (!_resolved) Resolve();
            // Null when the IsRunning property was not found, which covers the mod being absent.
            if (_isRunning == null) return null;
            try
            {
                if (!(bool)_isRunning.GetValue(null)) return null;
                if (_isHost != null && (bool)_isHost.GetValue(null)) return "host";
                if (_isClient != null && (bool)_isClient.GetValue(null)) return "client";
                // Reached when a session is running but neither flag is true or readable.
                return "server";
            }
            catch { return null; }
        }

        // Whether a limb picture belongs to the given limb. The multiplayer
        // mod adds a tracker component that keeps which limb each picture is
        // for; it is read by the type's name and its "limb" field.
        public static bool LimbImageBelongsTo(UnityEngine.Component picture, Limb limb)
        {
            // With no tracker component on the picture, the loop finds nothing and the picture
            // counts as belonging to every limb.
            foreach (var component in picture.GetComponents<UnityEngine.MonoBehaviour>())
            {
                if (component == null) continue;
                var t = component.GetType();
                if (t.Name != LimbImageTracker) continue;
                try
                {
                    // The cached field is looked up again only if the tracker type differs from
                    // the one it was taken from.
                    if (_trackerLimb == null || _trackerLimb.DeclaringType != t)
                        _trackerLimb = t.GetField("limb",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var assigned = _trackerLimb?.GetValue(component) as Limb;
                    // A tracker with no limb assigned also counts as a match.
                    return assigned == null || assigned == limb;
                }
                catch { return true; } // Could not be read: show the injury.
            }
            return true;
        }

        private static FieldInfo _trackerLimb;
    }
}
