/*
 * Stand-in for the game's console, which prints to standard output and is how a user plays the
 * stand-in: each line typed is a command and its arguments. RegisterAllCommands adds the game's
 * own commands; mods add theirs to the same list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class Command
{
    public delegate void Action(string[] args);

    public Command(string name, string description, Action action, string[] aliases, params (string type, string description)[] parameters)
    {
        this.name = name;
        this.description = description;
        this.action = action;
        this.aliases = aliases ?? new string[0];
        this.parameters = parameters;
    }

    public string name;
    public string description;
    public Action action;
    public string[] aliases;
    public (string type, string description)[] parameters;
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();
    private List<string> logs = new List<string>();

    void Awake()
    {
        instance = this;
        RegisterAllCommands();
    }

    public static Command SearchExact(string name) =>
        Commands.FirstOrDefault(c => c.name == name || c.aliases.Contains(name));

    private void LogToConsole(string text)
    {
        logs.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs one typed line.</summary>
    public void Submit(string line)
    {
        var args = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length > 0) TryExecuteCommand(args);
    }

    public bool TryExecuteCommand(string[] args)
    {
        var command = SearchExact(args[0].ToLowerInvariant());
        if (command == null)
        {
            LogToConsole($"Unknown command \"{args[0]}\". Type help for the list.");
            return false;
        }
        try
        {
            command.action(args);
        }
        catch (IndexOutOfRangeException)
        {
            LogToConsole($"Missing an argument. {command.name}: {command.description}");
        }
        catch (Exception e)
        {
            LogToConsole("Error: " + e.Message);
        }
        return true;
    }

    static Body Player => PlayerCamera.main != null ? PlayerCamera.main.body : throw new InvalidOperationException("Start a run first: newgame or loadgame.");

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    void Add(string name, string description, Command.Action action) => Commands.Add(new Command(name, description, action, null));

    public void RegisterAllCommands()
    {
        Commands.Clear();
        Add("help", "Lists the commands.", args =>
        {
            foreach (var c in Commands) LogToConsole($"{c.name}: {c.description}");
        });
        Add("newgame", "Starts a new run: newgame [species 0-2] [tutorial|merc|unchipped].", args =>
            MainMenu.NewGame(args.Length > 1 ? Math.Max(0, Math.Min(2, int.Parse(args[1]))) : 0, args.Length > 2 ? args[2] : "normal"));
        Add("loadgame", "Continues the saved run.", args => SaveSystem.TryLoadGame());
        Add("wait", "Lets the game run: wait SECONDS.", args =>
        {
            var frames = (int)Math.Round(Number(args[1]) / PlayerLoop.FrameSeconds);
            for (var i = 0; i < frames && !Application.isQuitting; i++) PlayerLoop.Step();
        });
        Add("hurt", "A blow to a limb: hurt LIMB AMOUNT.", args => Player.Limb(args[1]).ImpactDamage(Number(args[2])));
        Add("explode", "An explosion where you stand: explode [DAMAGE, 40].", args =>
            WorldGeneration.world.CreateExplosion(Player.transform.position, 6f, args.Length > 1 ? Number(args[1]) : 40f));
        Add("set", "Sets a field of the body: set FIELD VALUE (skills.STR too).", args =>
        {
            var body = Player;
            // Brain health has its own cheat, as in the game.
            if (args[1] == "brainHealth") body.brainHealth = Number(args[2]);
            else SetField(body, args[1], args[2]);
        });
        Add("setlimb", "Sets a field of a limb: setlimb LIMB FIELD VALUE.", args => SetField(Player.Limb(args[1]), args[2], args[3]));
        Add("eat", "Eats: eat AMOUNT.", args => Player.Eat(Number(args[1]), 0f, 0));
        Add("drink", "Drinks: drink AMOUNT.", args => Player.Drink(Number(args[1])));
        Add("use", "Uses an item: use ITEM.", args =>
        {
            var item = Item.Make(args[1]);
            Player.UseItem(item);
            Object.Destroy(item.gameObject);
        });
        Add("wear", "Puts on an item: wear ITEM.", args => Player.WearWearable(Item.Make(args[1])));
        Add("say", "Says something: say TEXT.", args => Player.talker.Talk(new List<string> { string.Join(" ", args.Skip(1)) }, null, false, false));
        Add("achieve", "Unlocks an achievement: achieve ID.", args => SteamManager.TryUnlockAchievement(args[1]));
        Add("vomit", "Throws up.", args => Player.vomiter.Vomit());
        Add("vomitblood", "Throws up blood.", args => Player.vomiter.VomitBlood());
        Add("laststand", "Rolls for a last stand.", args => Player.TryLastStand());
        Add("selfdestruct", "Sets off the implant.", args => PlayerCamera.main.StartSelfDestruct());
        Add("craft", "Crafts: craft " + string.Join("|", Recipes.recipes.Select(r => r.name)) + ".", args =>
            PlayerCamera.main.TryCraft(Recipes.recipes.FirstOrDefault(r => r.name == args[1]) ?? throw new ArgumentException("No recipe " + args[1])));
        Add("descend", "Goes down to the next layer.", args => WorldGeneration.world.Descend());
        Add("press", "Presses a key for the next frame: press KEY.", args => Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), args[1], true)));
        Add("save", "Saves the game.", args => SaveSystem.SaveGame());
        Add("saveandquit", "Saves and goes back to the main menu.", args =>
        {
            SaveSystem.SaveGame();
            MainMenu.Open();
        });
        Add("exit", "Save and exit, as from the pause menu.", args => WorldGeneration.world.SaveAndExit());
        Add("menu", "Goes back to the main menu without saving.", args => MainMenu.Open());
        Add("finish", "Finishes the run.", args => PlayerCamera.main.Finish());
        Add("screen", "Shows what is drawn on the screen: x,y and text.", args =>
        {
            foreach (var (position, text) in GUI.Drawn)
                LogToConsole($"[screen] {position.x:0},{position.y:0} {Regex.Replace(text, "<[^>]*>", "")}");
        });
        Add("quit", "Closes the game.", args => Application.Quit());
    }

    /// <summary>Sets a field found by name, a dotted path going into fields of fields.</summary>
    static void SetField(object target, string path, string value) => Set(target, path.Split('.'), 0, value);

    static object Set(object target, string[] path, int i, string value)
    {
        var field = target.GetType().GetField(path[i], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            ?? throw new ArgumentException($"{target.GetType().Name} has no field {path[i]}.");
        var type = field.FieldType;
        field.SetValue(target, i < path.Length - 1 ? Set(field.GetValue(target), path, i + 1, value)
            : type == typeof(string) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        return target;
    }
}
