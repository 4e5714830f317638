/*
 * Entry point of the add-on. On load it carries over settings saved under the old GUID, binds
 * every setting, applies the Harmony patches and creates a lasting object that holds the run
 * recorder and the update notice. The settings are static ConfigEntry fields that the rest of the
 * program reads, and DataDir turns the storage setting into a usable folder. Redact takes the
 * user's profile path out of text before it reaches the log. Each setup step catches its own
 * failures, so one broken patch leaves the others working.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CasualtiesAnalyzer
{
    /// <summary>
    /// The soft dependency makes BepInEx load this plugin after CasualtiesMP when that is present,
    /// and still load it when it is absent.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("CasualtiesMP", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "my.melrira.casualtiesanalyzer";
        /// <summary>
        /// MoveOldConfig looks for a settings file named OldGuid plus .cfg in the same folder as
        /// the current settings file.
        /// </summary>
        internal const string OldGuid = "casualtiesknown.casualtiesanalyzer";
        public const string Name = "CasualtiesAnalyzer";
        public const string Version = BuildVersion.Value;

        /// <summary>
        /// Set first thing in Awake; members that could run before that use Log?. instead.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<string> DataDirectory;
        internal static ConfigEntry<float> SampleInterval;
        internal static ConfigEntry<float> LimbSampleInterval;
        internal static ConfigEntry<KeyCode> MarkerKey;
        internal static ConfigEntry<bool> ShowIndicator;
        internal static ConfigEntry<TextAnchor> IndicatorPosition;
        internal static ConfigEntry<bool> RecordRuns;
        internal static ConfigEntry<bool> RecordMultiplayer;
        internal static ConfigEntry<bool> RecordSpeech;
        internal static ConfigEntry<bool> RecordTutorial;
        internal static ConfigEntry<bool> RecordLayerMaps;
        internal static ConfigEntry<bool> AttributeMultiplayerDamage;
        internal static ConfigEntry<string> DismissedUpdate;

        /// <summary>
        /// A whitespace-only setting counts as empty and falls back to DefaultDataDir. Environment
        /// variables are then expanded, so a value such as %USERPROFILE%\Runs, the form Redact
        /// writes paths in, resolves to the real folder.
        /// </summary>
        internal static string DataDir
        {
            get
            {
                string d = DataDirectory.Value;
                if (string.IsNullOrWhiteSpace(d))
                {
                    d = DefaultDataDir;
                }
                return Environment.ExpandEnvironmentVariables(d);
            }
        }

        // The game's version, or null if it is not set or cannot be read.
        internal static string GameVersion
        {
            get
            {
                try { return string.IsNullOrWhiteSpace(Application.version) ? null : Application.version; }
                catch { return null; }
            }
        }

        // Replaces the user's profile folder with %USERPROFILE% in the text, so the Windows account name is not shown.
        // A path that cannot be rewritten is simply returned unchanged.
        internal static string Redact(string text)
        {
            try
            {
                // GetFolderPath returns an empty string when the folder cannot be found, and the
                // next check treats that as nothing to redact.
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(home))
                {
                    return text;
                }
                // Path separators are rewritten rather than swapping out \ for / in the text, so a path that was typed with
                // forward slashes still matches.
                string pattern = string.Join("[\\\\/]", home.Split('\\', '/').Select(System.Text.RegularExpressions.Regex.Escape));
                // For a profile of C:\Users\Name the pattern becomes C:[\/]Users[\/]Name, so
                // C:/users/name/Documents turns into %USERPROFILE%/Documents with case ignored.
                return System.Text.RegularExpressions.Regex.Replace(text, pattern, "%USERPROFILE%", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch
            {
                return text;
            }
        }

        // The default used when the setting is empty: a folder in the user's Documents.
        internal static string DefaultDataDir
        {
            get
            {
                // Personal is the Documents folder, and the subfolder takes the plugin's Name.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Name);
            }
        }

        // Renames the settings file saved under the old GUID to the current one, so earlier settings are kept.
        // Returns true if it moved anything.
        internal static bool MoveOldConfig(ConfigFile config)
        {
            try
            {
                string want = config.ConfigFilePath;
                string oldPath = Path.Combine(Path.GetDirectoryName(want) ?? "", OldGuid + ".cfg");
                // Nothing is moved when the current file already exists, so settings saved under
                // the new GUID are never overwritten, or when there is no old file.
                if (File.Exists(want) || !File.Exists(oldPath))
                {
                    return false;
                }
                File.Move(oldPath, want);
                // Reload makes the already created ConfigFile read the moved file, so the entries
                // bound afterwards pick up the old values.
                config.Reload();
                Log?.LogInfo("Moved the settings from " + OldGuid + ".cfg to " + Path.GetFileName(want) + ".");
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is logged, and it is redacted, because it can contain a full
                // path with the account name.
                Log?.LogWarning("Could not move the old settings file: " + Redact(ex.Message));
                return false;
            }
        }

        private void Awake()
        {
            Log = Logger;

            // This must come before the Bind calls below, because Bind takes its values from the
            // loaded file.
            MoveOldConfig(Config);

            DataDirectory = Config.Bind("Storage", "DataDirectory", "",
                "Folder for the run files. Leave empty to use the default Documents\\CasualtiesAnalyzer. " +
                "If you change this start the viewer with --data \"[folder you changed to]\".");
            RecordRuns = Config.Bind("Recording", "RecordRuns", true,
                "Record runs. If false runs won't be recorded. This only applies to new runs, not an already in progress run.");
            RecordMultiplayer = Config.Bind("Recording", "RecordMultiplayer", true,
                "Record multiplayer sessions. This only applies to new multiplayer runs, not an already in progress run.");
            // AcceptableValueRange limits the value to 0.1 to 30 seconds, and BepInEx clamps
            // values outside that range.
            SampleInterval = Config.Bind("Recording", "SampleInterval", 1f,
                new ConfigDescription("How often to record vitals, in seconds.", new AcceptableValueRange<float>(0.1f, 30f)));
            LimbSampleInterval = Config.Bind("Recording", "LimbSampleInterval", 5f,
                new ConfigDescription("How often to record limbs, in seconds.", new AcceptableValueRange<float>(0.5f, 120f)));
            RecordSpeech = Config.Bind("Recording", "RecordSpeech", true,
                "Add character's speech to the timeline.");
            RecordTutorial = Config.Bind("Recording", "RecordTutorial", false,
                "Record tutorial runs.");
            RecordLayerMaps = Config.Bind("Recording", "RecordLayerMaps", true,
                "Save a map of each layer when you enter it so the viewer can show your path on it.");
            AttributeMultiplayerDamage = Config.Bind("Recording", "AttributeMultiplayerDamage", true,
                "Find damage sources inside multiplayer. Turn this off if it causes problems with multiplayer. " +
                "If disabled damage is still recorded, but often as \"Unknown Source\".");

            MarkerKey = Config.Bind("Controls", "MarkerKey", KeyCode.F8, "Key that adds a marker to the timeline.");
            ShowIndicator = Config.Bind("Overlay", "ShowIndicator", true, "Show a REC sign on screen while recording.");
            IndicatorPosition = Config.Bind("Overlay", "IndicatorPosition", TextAnchor.UpperCenter,
                "Screen position for the REC sign: UpperLeft, UpperCenter, UpperRight, LowerLeft, LowerCenter or LowerRight.");

            DismissedUpdate = Config.Bind("Overlay", "DismissedUpdate", "",
                "The version whose update notice was hidden with cu_analyzer_dismiss_update. The main menu will show the " +
                "notice again when a newer version comes out.");

            Harmony harmony = new Harmony(Guid);
            // Each type with a class-level HarmonyPatch attribute is patched on its own, so one
            // that fails is logged and the rest are still applied.
            foreach (Type t in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (!t.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }
                try
                {
                    harmony.CreateClassProcessor(t).Patch();
                }
                catch (Exception ex)
                {
                    Log.LogError("Could not apply the patch " + t.Name + ": " + ex);
                }
            }

            // Crafting and DamageAttribution use the same Harmony instance but are tried
            // separately, so a failure in one does not skip the console commands or the other.
            try { Crafting.InstallMultiplayer(harmony); }
            catch (Exception ex)
            {
                Log.LogError("Could not patch Together's crafting: " + ex);
            }

            PatchUtil.Safe(ConsoleCommands.Register);
            try { DamageAttribution.Install(harmony); }
            catch (Exception ex)
            {
                Log.LogError("Could not patch the damage methods: " + ex);
            }

            GameObject go = new GameObject("CasualtiesAnalyzer.Recorder");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saving, and
            // DontDestroyOnLoad keeps it alive across scene loads, so RunRecorder lasts the whole
            // game session.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<RunRecorder>();
            // The update check is a separate component on the same object.
            go.AddComponent<UpdateNotice>();

            // The folder is redacted before it is logged so the account name stays out of the log.
            Log.LogInfo(Name + " " + Version + " loaded. Run folder: " + Redact(DataDir));
        }
    }
}
