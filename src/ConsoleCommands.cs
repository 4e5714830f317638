/*
 * Adds the analyzer's console commands once the game's console has registered its own, and keeps
 * them from being added twice. Four commands each show or set one bool setting on Plugin from an
 * optional argument, and a fifth hides the update notice. All output goes to the console through a
 * method looked up by name, and it is dropped while no console instance exists.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace CasualtiesAnalyzer
{
    // Registers the toggle commands in the game console, so the per-flag settings can be changed during
    // a session.
    internal static class ConsoleCommands
    {
        public static void Register()
        {
            // Nothing to add to while the console has no commands yet, and nothing to do once ours are there.
            if (ConsoleScript.Commands.Count == 0)
                return;
            // Only the first command's name is checked, so if it is present the whole set is taken
            // as already added.
            if (ConsoleScript.SearchExact("cu_analyzer_record") != null)
                return;

            Add("cu_analyzer_record", "CasualtiesAnalyzer: Turns on/off data recording completely.",
                Plugin.RecordRuns, "Recording");
            Add("cu_analyzer_record_mp", "CasualtiesAnalyzer: Turns on/off data recording in multiplayer only.",
                Plugin.RecordMultiplayer, "Recording in multiplayer", needsTogether: true);
            Add("cu_analyzer_indicator", "CasualtiesAnalyzer: Turns on/off the on screen indicator showing the run is being recorded.",
                Plugin.ShowIndicator, "REC sign");
            Add("cu_analyzer_record_maps", "CasualtiesAnalyzer: Turns on/off saving a map of each layer (from the next layer).",
                Plugin.RecordLayerMaps, "Layer maps");
            ConsoleScript.Commands.Add(new Command(
                "cu_analyzer_dismiss_update", "CasualtiesAnalyzer: Hide the update notice until a newer version is released.",
                new Command.Action(args => Log(UpdateCheck.Dismiss()
                    ? "Update message hidden until next version."
                    : "No update notice to hide.")), null));

            // The note about recording is added only when recording is off at load.
            Log(Plugin.Name + " " + Plugin.Version + " loaded." + (Plugin.RecordRuns.Value ? "" : " Recording is off."));
        }

        private static void Add(string name, string description, ConfigEntry<bool> entry, string label,
            bool needsTogether = false)
        {
            // With only the command name given, args has one element, so the setting is left as it
            // is and just reported. "cu_analyzer_record off" sets it to false and logs "Recording:
            // off".
            ConsoleScript.Commands.Add(new Command(name, description, new Command.Action(args =>
            {
                // This check comes before any parsing, so even a plain query of the multiplayer
                // setting throws when Together is missing.
                if (needsTogether && !Multiplayer.TogetherInstalled)
                    throw new System.Exception("Together is not installed.");
                if (args.Length > 1)
                    entry.Value = ParseBool(args[1]);
                Log(label + ": " + (entry.Value ? "on" : "off"));
            }), null,
                new System.ValueTuple<string, string>("bool", "On or off. Leave out to show the current value.")));
        }

        private static bool ParseBool(string s)
        {
            // Trimming and lower-casing accepts input like " ON ". Any other word throws before
            // the assignment, so the setting keeps its value.
            switch (s.Trim().ToLowerInvariant())
            {
                case "1":
                case "on":
                case "true":
                case "yes":
                    return true;
                case "0":
                case "off":
                case "false":
                case "no":
                    return false;
                default:
                    throw new System.Exception("\"" + s + "\" is not on or off (true/false).");
            }
        }

        private static void Log(string text)
        {
            ConsoleScript cs = ConsoleScript.instance;
            if (cs != null)
                Traverse.Create(cs).Method("LogToConsole", new System.Type[] { typeof(string) }).GetValue(text);
        }
    }

    // Adds our commands once the console has registered its own.
    [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    internal static class RegisterCommandsPatch
    {
        private static void Postfix()
        {
            // This runs after every RegisterAllCommands call; the guards in Register make repeat
            // calls do nothing.
            PatchUtil.Safe(ConsoleCommands.Register);
        }
    }
}
