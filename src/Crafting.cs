/*
 * Tracks one craft at a time with two static flags. Begin arms watching for the local body,
 * NoteMade marks that something was produced, and End emits only when both flags are set. Cancel
 * clears the flags on every path, including the finalizers, so a craft that throws leaves nothing
 * armed for the next one. The Begin/End pair is wired both to the game's SpawnResult and to the
 * multiplayer host's spawn method. Clients take a separate path that reads the accepted craft's
 * recipe and emits directly, skipping repeated attempt numbers.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CasualtiesAnalyzer
{
    // Records crafting as an action event "Crafted X" with source "craft", item id, name and amount. A craft
    // counts only when something was actually made while the local player's craft was being processed: an
    // item was created or liquid was added to a container. In a multiplayer game the host counts its own
    // crafts through the multiplayer mod's spawn method, and a client counts a craft the host accepted.
    internal static class Crafting
    {
        /// <summary>
        /// True only between a Begin for the local body and the next End or Cancel. Outside that
        /// window NoteMade is ignored, so items created for other reasons never count.
        /// </summary>
        private static bool _watching;
        private static bool _made;
        /// <summary>
        /// Nullable so that the first attempt seen, whatever its number, is never taken for a
        /// repeat. Attempts 5, 5, 6 emit for the first 5 and for 6.
        /// </summary>
        private static uint? _lastClientAttempt;
        /// <summary>
        /// Set in InstallMultiplayer. When it cannot be found, the client postfix is never
        /// installed.
        /// </summary>
        private static System.Reflection.FieldInfo _clientAttempts;

        internal static void Begin(Body crafter)
        {
            // Only for the player you're playing.
            _watching = PatchUtil.IsLocal(crafter);
            // Cleared so that a mark left over from earlier work cannot make this craft count.
            _made = false;
        }

        // Something was made, so this craft really went through.
        internal static void NoteMade()
        {
            if (_watching)
                _made = true;
        }

        internal static void End(RecipeResult result)
        {
            // Read before Cancel clears the flags, and Cancel runs before Emit, so a failure in
            // Emit still leaves nothing armed.
            bool made = _watching && _made && result != null;
            Cancel();
            if (made)
                Emit(result);
        }

        internal static void Cancel()
        {
            _watching = false;
            _made = false;
        }

        private static void Emit(RecipeResult result)
        {
            RunRecorder rr = RunRecorder.Instance;
            // With no recorder, or one not recording, the craft is simply not recorded.
            if (rr == null || !rr.IsRecording)
                return;
            // The id is the fallback name; a failed lookup or an empty fullName keeps it.
            string name = result.id;
            try
            {
                ItemInfo info = Item.GetItem(result.id);
                if (info != null && !string.IsNullOrEmpty(info.fullName))
                    name = Json.StripTags(info.fullName);
            }
            catch
            {
            }
            // An amount of 3 gives "Crafted X ×3", while 1 or less adds nothing.
            string count = result.amount > 1 ? " ×" + result.amount : "";
            rr.Emit("action", "craft", "Crafted " + name + count,
                new Dictionary<string, object>
                {
                    { "item", result.id }, { "name", name }, { "amount", result.amount },
                }, null);
        }

        // Hooks the Together mod's crafting: the host's spawn of a crafted result and the client's receipt of
        // a craft. Does nothing when Together is not installed.
        public static void InstallMultiplayer(HarmonyLib.Harmony harmony)
        {
            System.Reflection.Assembly a = Multiplayer.TogetherAssembly;
            if (a == null)
                return;
            // A missing type gives null, and FindMethod then returns null, so that hook is skipped
            // with a warning.
            System.Type pcType = a.GetType("Together.PlayerCamera_TryCraft_MultiplayerPatch");
            System.Type ccType = a.GetType("Together.CraftCommit");
            System.Reflection.MethodInfo m = FindMethod(pcType, "RecipeResult_SpawnResult",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // The parameter check rejects a same-named method without these types, because the
            // prefix and postfix find the Body and RecipeResult among the arguments by type.
            if (m != null && HasParameter(m, typeof(RecipeResult)) && HasParameter(m, typeof(Body)))
            {
                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(Crafting), nameof(HostSpawnPrefix)),
                    postfix: new HarmonyMethod(typeof(Crafting), nameof(HostSpawnPostfix)),
                    finalizer: new HarmonyMethod(typeof(Crafting), nameof(HostSpawnFinalizer)));
            }
            else
            {
                Plugin.Log.LogWarning("Could not find Together's crafting method. Crafting is not recorded when you host a multiplayer game.");
            }
            System.Reflection.MethodInfo note = FindMethod(ccType, "NoteMade",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            _clientAttempts = ccType == null ? null : ccType.GetField("Attempts",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // The postfix reads only __args[0] and uses Contains and the indexer on Attempts, so
            // it is installed only when both shapes match.
            if (note != null && note.GetParameters().Length == 1 && _clientAttempts != null
                && typeof(System.Collections.IDictionary).IsAssignableFrom(_clientAttempts.FieldType))
            {
                harmony.Patch(note,
                    postfix: new HarmonyMethod(typeof(Crafting), nameof(ClientNoteMadePostfix)));
            }
            else
            {
                Plugin.Log.LogWarning("Could not find Together's craft receipt method. Crafting is not recorded when you join a multiplayer game.");
            }
        }

        private static System.Reflection.MethodInfo FindMethod(System.Type type, string name,
            System.Reflection.BindingFlags flags)
        {
            if (type == null)
                return null;
            List<System.Reflection.MethodInfo> found =
                type.GetMethods(flags).Where(m => m.Name == name).ToList();
            // Zero matches or an ambiguous overload both give null rather than a guess.
            return found.Count == 1 ? found[0] : null;
        }

        private static bool HasParameter(System.Reflection.MethodInfo m, System.Type type)
        {
            return m.GetParameters().Any(p => p.ParameterType == type);
        }

        private static T FindArg<T>(object[] args) where T : class
        {
            if (args == null)
                return null;
            // Returns the first argument of type T, or null. A null RecipeResult makes End emit
            // nothing.
            return args.OfType<T>().FirstOrDefault();
        }

        private static void HostSpawnPrefix(object[] __args)
        {
            PatchUtil.Safe(() => Begin(FindArg<Body>(__args)));
        }

        private static void HostSpawnPostfix(object[] __args)
        {
            PatchUtil.Safe(() => End(FindArg<RecipeResult>(__args)));
        }

        /// <summary>
        /// This runs whether or not the method threw. Returning __exception unchanged keeps
        /// Harmony's behaviour, which rethrows it when it is not null.
        /// </summary>
        private static System.Exception HostSpawnFinalizer(System.Exception __exception)
        {
            Cancel();
            return __exception;
        }

        private static void ClientNoteMadePostfix(object[] __args)
        {
            PatchUtil.Safe(() =>
            {
                // Host crafts are counted through the spawn hooks instead, so this path reacts
                // only in the client role.
                if (Multiplayer.Role() != "client" || __args == null || __args.Length == 0 || __args[0] == null)
                    return;
                Traverse r = Traverse.Create(__args[0]);
                if (!r.Field("accepted").GetValue<bool>())
                    return;
                uint attempt = r.Field("attempt").GetValue<uint>();
                // The attempt is stored before the result checks, so a repeat is skipped even when
                // the first copy emitted nothing.
                if (_lastClientAttempt == attempt)
                    return;
                _lastClientAttempt = attempt;
                // A zero resultId emits nothing.
                if (r.Field("resultId").GetValue<ushort>() == 0)
                    return;
                System.Collections.IDictionary attempts = _clientAttempts.GetValue(null) as System.Collections.IDictionary;
                if (attempts == null || !attempts.Contains(attempt))
                    return;
                // The recipe index comes from the client's own attempt entry, and it must be below
                // the recipe count; being a ushort, it is never negative.
                ushort recipe = Traverse.Create(attempts[attempt]).Field("recipe").GetValue<ushort>();
                if (Recipes.recipes == null || recipe >= Recipes.recipes.Count)
                    return;
                // This emits directly, without Begin or End, so no created item is required on the
                // client.
                Emit(Recipes.recipes[recipe].result);
            });
        }
    }

    // Spawning a recipe's result in a single player game; the crafter is the local player's body.
    [HarmonyPatch(typeof(RecipeResult), "SpawnResult")]
    internal static class CraftPatch
    {
        private static void Prefix()
        {
            // When there is no main camera the crafter is null.
            PatchUtil.Safe(() => Crafting.Begin(PlayerCamera.main != null ? PlayerCamera.main.body : null));
        }

        private static void Postfix(RecipeResult __instance)
        {
            PatchUtil.Safe(() => Crafting.End(__instance));
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            Crafting.Cancel();
            return __exception;
        }
    }

    // An item created while a craft is watched means the craft made something.
    [HarmonyPatch(typeof(Utils), "Create", new System.Type[] { typeof(string), typeof(Vector2), typeof(float) })]
    internal static class CraftCreatePatch
    {
        private static void Postfix(GameObject __result)
        {
            // This marks any non-null object, but the mark only takes effect while a craft is
            // being watched.
            if (__result != null)
                Crafting.NoteMade();
        }
    }

    // Liquid added to a water container counts too. Only for a real amount.
    [HarmonyPatch(typeof(WaterContainerItem), nameof(WaterContainerItem.AddLiquid))]
    internal static class CraftAddLiquidPatch
    {
        private static void Postfix(float __result)
        {
            // Zero or negative results leave the craft unmarked.
            if (__result > 0f)
                Crafting.NoteMade();
        }
    }
}
