/*
 * The plugin as its users run it: example/GameHost as a process, with a game folder, a data
 * folder and settings of its own, commands typed on standard input, and the files it wrote read
 * back.
 */
using System.Text.Json.Nodes;

namespace CasualtiesAnalyzer.Tests;

sealed class Game
{
    public readonly string Dir = Launched.TempDir();
    public readonly Dictionary<string, string> Env = new();

    /// <param name="settings">More of the .cfg, such as "[Recording]\nRecordRuns = false".</param>
    public Game(string settings = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        File.WriteAllText(Config, $"[Storage]\nDataDirectory = {Data}\n{settings}\n");
    }

    public string Data => Path.Combine(Dir, "data");
    public string Config => Path.Combine(Dir, "BepInEx", "config", "my.melrira.casualtiesanalyzer.cfg");
    public string SaveLink => Path.Combine(Dir, "persistent", "casualtiesanalyzer_save.json");

    /// <summary>Whether the game is started with the multiplayer mod.</summary>
    public bool Multiplayer;

    public Launched Start() =>
        Launched.Start(Launched.Output("example/GameHost", "GameHost"), ["--game", Dir, .. Multiplayer ? new[] { "--multiplayer" } : []], Env);

    /// <summary>Types the lines, closes the input (which closes the game) and returns what it printed.</summary>
    public string Play(params string[] lines)
    {
        using var game = Start();
        game.Send(lines);
        game.CloseInput();
        Assert.Equal(0, game.WaitForExit(120));
        return game.Out;
    }

    public string[] Runs => Directory.Exists(Path.Combine(Data, "runs"))
        ? Directory.GetDirectories(Path.Combine(Data, "runs")).Order().ToArray()
        : [];

    public static JsonNode Json(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    public static JsonNode RunInfo(string run) => Json(Path.Combine(run, "run.json"));

    public static List<JsonNode> Records(string run, int session = 1) =>
        File.ReadAllLines(Path.Combine(run, $"session-{session:000}.ndjson")).Select(l => JsonNode.Parse(l)!).ToList();

    public static List<JsonNode> Events(string run, int session = 1) =>
        Records(run, session).Where(r => (string?)r["k"] == "e").ToList();

    public static IEnumerable<string> Types(IEnumerable<JsonNode> events) => events.Select(e => (string)e["type"]!);
}
