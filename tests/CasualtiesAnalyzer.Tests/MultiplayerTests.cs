/*
 * The plugin in a multiplayer game: example/GameHost with the multiplayer mod's stand-in, hosting
 * and then joining as a client, and the rules the recording of it rests on.
 */
using System.Text.Json.Nodes;

namespace CasualtiesAnalyzer.Tests;

/// <summary>A hosted game, then a client's game left and joined again.</summary>
public sealed class MultiplayerRun
{
    /// <summary>
    /// An xUnit class fixture: it is built once, and every test in MultiplayerRunTests reads the
    /// same played game. The script below must therefore bring about everything those tests check.
    /// </summary>
    internal readonly Game Game = new() { Multiplayer = true };
    public readonly string Output;
    public readonly string HostRun;
    public readonly string ClientRun;

    public MultiplayerRun()
    {
        // Hosts a new game, crafts, gets hurt and leaves, then goes to the menu. It then joins as
        // a client, leaves, joins again and leaves. mp_hit 1 and mp_hit 10 are the two synced hits
        // the damage test tells apart.
        Output = Game.Play(
            "cu_analyzer_record_mp", "newgame 0", "wait 2", "mp_host", "wait 6", "craft knife", "hurt ArmL 20", "wait 2", "mp_leave", "wait 6", "menu",
            "mp_join", "wait 3", "craft rope", "craft knife", "mp_hit 1", "wait 3", "mp_hit 10", "wait 3", "use syringe", "wait 6", "mp_leave",
            "wait 1", "mp_join", "wait 2", "mp_leave");
        // The host's run is the one whose first session is marked host. Both Single calls throw
        // unless exactly two runs were written.
        HostRun = Game.Runs.Single(r => Game.RunInfo(r)["sessions"]![0]!["multiplayer"]!.ToString() == "host");
        ClientRun = Game.Runs.Single(r => r != HostRun);
    }

    public List<JsonNode> Events(string run, string type, int session = 1) =>
        Game.Events(run, session).Where(e => (string)e["type"]! == type).ToList();
}

public sealed class MultiplayerRunTests(MultiplayerRun played) : IClassFixture<MultiplayerRun>
{
    [Fact]
    public void Roles_AreRecorded_AndAClientThatJoinsAgainContinuesItsRun()
    {
        Assert.Contains("Recording in multiplayer: on", played.Output);
        Assert.Equal(["Multiplayer started (host)", "Multiplayer ended (you were host)"],
            played.Events(played.HostRun, "multiplayer").Select(e => (string)e["msg"]!));
        // The first record of the client's run carries its role.
        Assert.Equal("client", (string)Game.Records(played.ClientRun)[0]["multiplayer"]!);
        var client = Game.RunInfo(played.ClientRun);
        // The client's run ends as left because the script's last command is mp_leave.
        Assert.Equal(["left", "Left multiplayer session"], new[] { client["status"], client["statusDetail"] }.Select(s => (string)s!));
        // The client's second session, from the last join, is the rejoin of the same run.
        Assert.True((bool)client["sessions"]![1]!["rejoined"]!);
        Assert.Equal("Joined the multiplayer game again (multiplayer client)", (string)Game.Events(played.ClientRun, 2)[0]["msg"]!);
    }

    [Fact]
    public void Crafting_ByTheHostsSpawn_AndOncePerClientAttempt()
    {
        Assert.Equal(["Crafted Knife"], played.Events(played.HostRun, "craft").Select(e => (string)e["msg"]!));
        // Each receipt arrived twice.
        Assert.Equal(["Crafted Rope ×2", "Crafted Knife"], played.Events(played.ClientRun, "craft").Select(e => (string)e["msg"]!));
    }

    [Fact]
    public void SyncedDamage_SmallIsNoHit_LargeIsLabelled()
    {
        // Two synced hits were sent, and Single requires that only one of them became an event.
        var synced = played.Events(played.ClientRun, "damage").Where(e => (string)e["data"]!["source"]! == "CharacterHealthStateSyncPacket.Apply");
        Assert.Equal("Damage (synced from host): -12.5 health to Torso, brain -2.5", (string)Assert.Single(synced)["msg"]!);
    }

    [Fact]
    public void ModsOwnPatches_AreLeftOutOfTheDamageScan()
    {
        // The mod's postfix on the impact adds its 2 to the impact, and is no source of its own.
        Assert.Equal(["Fall or impact: -22 health to Left arm"], played.Events(played.HostRun, "damage").Select(e => (string)e["msg"]!));
        // One more than the 8 of the single-player run, as the multiplayer mod's assembly is
        // loaded here.
        Assert.Contains("Patched 9 damage methods", played.Output);
    }

    [Fact]
    public void WoundMarks_CountOnlyForTheLimbTheTrackerNames()
    {
        // The host's mark sits on the left arm's picture, but names the host's arm; the syringe's is ours.
        var marks = Game.Records(played.ClientRun).Where(r => (string)r["k"]! == "L").Select(r => (int)r["v"]![2]![14]!).ToList();
        Assert.Equal(0, marks[0]);
        Assert.Equal(2, marks[^1]);
    }
}

public sealed class MultiplayerTests
{
    [Fact]
    public void Rejoin_ContinuesTheNewestLeftRunOfTheSameCharacter()
    {
        // The first play makes the real run, which the leave marks as left. Three fake runs are
        // then written beside it, each failing one condition for being continued.
        var game = new Game { Multiplayer = true };
        game.Play("mp_join", "wait 1", "mp_leave");
        var run = Assert.Single(game.Runs);
        var character = Game.RunInfo(run)["character"]!;
        var other = character.DeepClone();
        // The same character except for its specimen id, which is one higher.
        other["specimenId"] = (int)character["specimenId"]! + 1;
        string Fake(string id, string status, JsonNode who)
        {
            var dir = Directory.CreateDirectory(Path.Combine(game.Data, "runs", id)).FullName;
            File.WriteAllText(Path.Combine(dir, "run.json"), new JsonObject
            {
                ["runId"] = id, ["status"] = status, ["character"] = who.DeepClone(), ["sessions"] = new JsonArray(),
            }.ToJsonString());
            return dir;
        }
        // One id sorts before the real run's. The other two sort after it but have another status
        // or another character.
        var older = Fake("20000101-000000-aaaaaa", "left", character);
        var notLeft = Fake("29991231-235959-eeeeee", "abandoned", character);
        var otherCharacter = Fake("29991231-235959-ffffff", "left", other);

        game.Play("mp_join", "wait 1", "mp_leave");

        // Only the real run gained a second session; the fakes keep their empty session lists.
        Assert.Equal(2, Game.RunInfo(run)["sessions"]!.AsArray().Count);
        Assert.All(new[] { older, notLeft, otherCharacter }, r => Assert.Empty(Game.RunInfo(r)["sessions"]!.AsArray()));
    }

    [Theory]
    [InlineData("[Recording]\nRecordMultiplayer = false", null)]
    [InlineData("[Recording]\nAttributeMultiplayerDamage = false", "Unknown source")]
    public void Settings_TurnOffMultiplayerRecordingOrItsDamageSources(string settings, string? label)
    {
        var game = new Game(settings) { Multiplayer = true };
        game.Play("mp_join", "wait 2", "mp_hit 10", "wait 3", "mp_leave");
        // A null label marks the first case, where no run is written at all. Otherwise the single
        // synced hit must carry the given label.
        if (label is null)
        {
            Assert.Empty(game.Runs);
            return;
        }
        var damage = Game.Events(Assert.Single(game.Runs)).Where(e => (string)e["type"]! == "damage");
        Assert.Equal(label, (string)Assert.Single(damage)["data"]!["label"]!);
    }
}
