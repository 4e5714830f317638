/*
 * The host's part of the game with BepInEx, and no more: it sets the settings and save folders
 * under DIR, starts the game at its main menu, loads the plugins as BepInEx's chainloader does
 * (a GameObject each, AddComponent, the PluginInfos entry; with --multiplayer the multiplayer mod
 * first, as the analyzer's soft dependency orders them), then hands each line of standard input to
 * the game's console and runs a frame. At the end of input it closes the game.
 *
 *     dotnet run --project example/GameHost -- --game DIR [--multiplayer]
 */
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string? game = null;
var multiplayer = false;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
    else if (args[i] == "--multiplayer") multiplayer = true;
}
if (game is null)
{
    Console.Error.WriteLine("Usage: GameHost --game DIR [--multiplayer]");
    return 2;
}

game = Path.GetFullPath(game);
Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config")).FullName;
Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(game, "persistent")).FullName;

MainMenu.Boot();
// By its name, as BepInEx loads a plugin's file: without --multiplayer the mod's assembly stays unloaded.
if (multiplayer) Load(Type.GetType("Together.TogetherPlugin, CasualtiesMP", throwOnError: true)!);
Load(typeof(CasualtiesAnalyzer.Plugin));

string? line;
while (!Application.isQuitting && (line = Console.ReadLine()) is not null)
{
    ConsoleScript.instance.Submit(line);
    if (!Application.isQuitting) PlayerLoop.Step();
}
Application.Quit();
return 0;

static void Load(Type type)
{
    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin))!;
    var info = new PluginInfo { Metadata = metadata };
    Chainloader.PluginInfos[metadata.GUID] = info;
    var holder = new GameObject(metadata.Name);
    UnityEngine.Object.DontDestroyOnLoad(holder);
    info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
}
