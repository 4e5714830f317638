/*
 * Stand-in for the multiplayer mod. There is no network: one game plays either side, and the other
 * side's part arrives as the packets and receipts the mod would get. Console commands: mp_host
 * makes this game the host, mp_join joins a game as a client (a fresh world with this player's
 * character, kept in the save folder, and the host's character beside it), mp_leave leaves (a
 * client goes back to the menu), mp_hit AMOUNT receives the host's health state after a hit.
 * While hosting, a craft is spawned by the mod; as a client it is an attempt the host accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Together
{
    [BepInPlugin("CasualtiesMP", "CasualtiesMP", "0.7.2")]
    public class TogetherPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("CasualtiesMP").PatchAll(typeof(TogetherPlugin).Assembly);
            Add("mp_host", "CasualtiesMP: Hosts a multiplayer game.", args => Net.Start(host: true));
            Add("mp_join", "CasualtiesMP: Joins a multiplayer game as a client.", args => Net.Join());
            Add("mp_leave", "CasualtiesMP: Leaves the multiplayer game.", args => Net.Leave());
            Add("mp_hit", "CasualtiesMP: Receives the host's health state after a hit: mp_hit AMOUNT.", args =>
                new CharacterHealthStateSyncPacket(PlayerCamera.main.body, float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture))
                    .Apply(PlayerCamera.main.body));
            Logger.LogInfo("CasualtiesMP 0.7.2 loaded.");
        }

        static void Add(string name, string description, Command.Action action) =>
            ConsoleScript.Commands.Add(new Command(name, description, action, null));
    }

    public static class Net
    {
        public static bool IsRunning { get; private set; }
        public static bool IsHost { get; private set; }
        public static bool IsClient { get; private set; }

        static string CharacterFile => Path.Combine(Application.persistentDataPath, "casualtiesmp_character.txt");

        internal static void Start(bool host)
        {
            IsRunning = true;
            IsHost = host;
            IsClient = !host;
            Debug.Log(host ? "Hosting a multiplayer game." : "Joined a multiplayer game.");
        }

        /// <summary>A client gets a fresh world from the host, with the character it played there before.</summary>
        internal static void Join()
        {
            if (!File.Exists(CharacterFile))
            {
                var rng = new System.Random();
                File.WriteAllText(CharacterFile, string.Join(",", rng.Next(0, 3), rng.Next(150, 200), rng.Next(18, 60), rng.Next(1000, 9999), rng.Next(1, 5)));
            }
            var character = File.ReadAllText(CharacterFile).Split(',').Select(int.Parse).ToArray();
            Start(host: false);
            MainMenu.StartRun(character[0], "normal", character.Skip(1).ToArray(), 0, 0, 0.0);
            SaveSystem.loadedRun = false;

            // The host stands beside you. The wound panel is shared by every player's body, so the
            // host's injection mark sits on the same picture, tagged with the host's limb.
            var host = MainMenu.CreateBody("Host", 0);
            WoundView.view.AddMark(2, "injectionWound", null).gameObject
                .AddComponent<WoundviewLimbImagePerPlayerTrackerComponent>().limb = host.limbs[2];
        }

        internal static void Leave()
        {
            var client = IsClient;
            IsRunning = IsHost = IsClient = false;
            CraftCommit.Attempts.Clear();
            Debug.Log("Left the multiplayer game.");
            if (client) MainMenu.Open();
        }
    }

    /// <summary>Which player's limb a wound mark on the shared panel belongs to.</summary>
    public class WoundviewLimbImagePerPlayerTrackerComponent : MonoBehaviour
    {
        public Limb limb;
    }

    /// <summary>The host's health state for one character, copied onto the body as it arrives.</summary>
    public class CharacterHealthStateSyncPacket
    {
        public float brainHealth;
        public float[] skinHealth;
        public float[] muscleHealth;

        /// <summary>The state the host sends after the torso takes a hit of the given size.</summary>
        public CharacterHealthStateSyncPacket(Body body, float hit)
        {
            brainHealth = Mathf.Max(0f, body.brainHealth - hit * 0.25f);
            skinHealth = body.limbs.Select(l => l.skinHealth).ToArray();
            muscleHealth = body.limbs.Select(l => l.muscleHealth).ToArray();
            skinHealth[1] = Mathf.Max(0f, skinHealth[1] - hit * 0.6f);
            muscleHealth[1] = Mathf.Max(0f, muscleHealth[1] - hit * 0.4f);
        }

        public void Apply(Body body)
        {
            body.brainHealth = brainHealth;
            for (var i = 0; i < body.limbs.Length && i < skinHealth.Length; i++)
            {
                body.limbs[i].skinHealth = skinHealth[i];
                body.limbs[i].muscleHealth = muscleHealth[i];
            }
        }
    }

    public class CraftAttempt
    {
        public ushort recipe;
    }

    public class CraftReceipt
    {
        public bool accepted;
        public uint attempt;
        public ushort resultId;
    }

    /// <summary>A client's crafts: each is an attempt the host answers with a receipt.</summary>
    public static class CraftCommit
    {
        public static Dictionary<uint, CraftAttempt> Attempts = new Dictionary<uint, CraftAttempt>();
        static uint _next;

        /// <summary>The host accepts at once, and repeats its receipt until the client answers; here it arrives twice.</summary>
        internal static void Send(int recipe)
        {
            var attempt = ++_next;
            Attempts[attempt] = new CraftAttempt { recipe = (ushort)recipe };
            var receipt = new CraftReceipt { accepted = true, attempt = attempt, resultId = (ushort)(recipe + 1) };
            NoteMade(receipt);
            NoteMade(receipt);
        }

        public static void NoteMade(CraftReceipt receipt)
        {
            if (!receipt.accepted || !Attempts.TryGetValue(receipt.attempt, out var attempt)) return;
            Debug.Log($"The host made attempt {receipt.attempt}: {Recipes.recipes[attempt.recipe].name}.");
        }
    }

    /// <summary>In a multiplayer game crafting goes through the mod: the host spawns, a client asks the host.</summary>
    [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.TryCraft))]
    public static class PlayerCamera_TryCraft_MultiplayerPatch
    {
        static bool Prefix(PlayerCamera __instance, Recipe recipe)
        {
            if (!Net.IsRunning) return true;
            if (Net.IsHost) RecipeResult_SpawnResult(recipe.result, __instance.body, Recipes.recipes.IndexOf(recipe));
            else CraftCommit.Send(Recipes.recipes.IndexOf(recipe));
            return false;
        }

        /// <summary>The host makes the result for whoever crafted it.</summary>
        public static void RecipeResult_SpawnResult(RecipeResult result, Body crafter, int recipe)
        {
            if (result.liquid)
            {
                var bottle = WaterContainerItem.CarriedBy(crafter);
                if (bottle != null) bottle.AddLiquid(result.id, result.amount);
                return;
            }
            for (var i = 0; i < result.amount; i++) Utils.Create(result.id, crafter.transform.position, 0f);
            Debug.Log($"Made {result.amount} × {Item.GetItem(result.id).fullName} for {crafter.name}.");
        }
    }

    /// <summary>In a shared world an impact scrapes a little more skin, as the host reckons it.</summary>
    [HarmonyPatch(typeof(Limb), nameof(Limb.ImpactDamage))]
    public static class Limb_ImpactDamage_MultiplayerPatch
    {
        static void Postfix(Limb __instance, float amount)
        {
            if (Net.IsRunning) __instance.skinHealth = Mathf.Max(0f, __instance.skinHealth - amount * 0.1f);
        }
    }
}
