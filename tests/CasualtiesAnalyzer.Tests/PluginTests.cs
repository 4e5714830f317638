/*
 * The plugin's jobs, each brought about by typing commands into the game through example/GameHost
 * and read back from what the plugin wrote, and the rules those jobs rest on.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CasualtiesAnalyzer.Tests;

/// <summary>One single-player session that brings about most recording jobs, then a second game in the same folder.</summary>
public sealed class PlayedRun
{
    /// <summary>
    /// An xUnit class fixture played once for all PlayedRunTests. The lower-right indicator setting
    /// is what the marker test checks the sign's position against.
    /// </summary>
    internal readonly Game Game = new("[Overlay]\nIndicatorPosition = LowerRight");
    public readonly string Output;
    public readonly string Again;
    public readonly string Run;
    public readonly List<JsonNode> Events;

    public PlayedRun()
    {
        // One long script in which each command brings about an event some test below reads. It
        // ends with menu, so the run is left rather than the game quitting with it.
        Output = Game.Play(
            "newgame 1", "set hunger 20", "wait 3",
            "say Hello there", "say Hello there", "say", "achieve FIRST_STEPS",
            "use syringe", "wear helmet", "eat 10", "eat 15", "drink 20", "wait 4", "eat 5",
            "vomit", "vomitblood", "laststand", "set skills.RES 4", "set skills.STR 0",
            "set hunger 20", "wait 2", "set hunger 5", "wait 3", "set hunger 60",
            "set conscious false", "wait 1", "set conscious true", "setlimb ArmR broken true",
            // A second of low oxygen is not yet a danger; three seconds are.
            "set bloodOxygen 60", "wait 1", "set bloodOxygen 98", "wait 2", "set bloodOxygen 50", "wait 3", "set bloodOxygen 98",
            // Bleeding starts above 0.02 and stops only at 0.005 or below.
            "setlimb LegL totalBleedAmount 0.03", "wait 5", "setlimb LegL totalBleedAmount 0.01", "wait 5",
            "setlimb LegL totalBleedAmount 0.004", "wait 5",
            "craft knife", "craft water", "craft water", "craft water",
            "hurt ArmL 20", "setlimb LegR skinHealth 50", "set brainHealth 90", "explode 20", "wait 3",
            "say Hello there", "descend", "wait 2", "cu_analyzer_record_maps off", "descend", "wait 2",
            "press F8", "screen", "menu");
        // A second game in the same folders. Its input closes while the run is still on, and its
        // start rewrites no art because nothing changed.
        Again = Game.Play("newgame 1", "wait 3");
        // Runs are sorted by folder name; the first game's run is expected to sort first, and the
        // second game's to be Runs[1].
        Run = Game.Runs[0];
        Events = Game.Events(Run);
    }

    public List<JsonNode> OfType(string type) => Events.Where(e => (string)e["type"]! == type).ToList();
}

public sealed class PlayedRunTests(PlayedRun played) : IClassFixture<PlayedRun>
{
    /// <summary>
    /// Counts the records whose kind field k equals the given kind.
    /// </summary>
    static int Count(List<JsonNode> records, string kind) => records.Count(r => (string)r["k"]! == kind);

    [Fact]
    public void Session_HoldsMetaSamplesLimbsPathAndEvents()
    {
        Assert.Equal("abandoned", (string)Game.RunInfo(played.Run)["status"]!);
        var records = Game.Records(played.Run);
        Assert.Equal("meta", (string)records[0]["k"]!);
        // The meta record names the vitals and limbs. Every sample below must hold exactly as many
        // values as meta names vitals.
        Assert.Equal(14, records[0]["vitals"]!.AsArray().Count);
        Assert.Equal(6, records[0]["limbs"]!.AsArray().Count);
        Assert.True(Count(records, "s") > 30);
        Assert.All(records.Where(r => (string)r["k"]! == "s"), s => Assert.Equal(14, s["v"]!.AsArray().Count));
        Assert.True(Count(records, "L") > 5);
        Assert.True(Count(records, "p") > 10);
        Assert.Equal("session_start", (string)played.Events[0]["type"]!);
        // The first game's last event records why its session ended.
        Assert.Equal("quit", (string)played.Events[^1]["data"]!["reason"]!);
        // The second game was closed while its run was on.
        Assert.Equal("app_quit", (string)Game.RunInfo(played.Game.Runs[1])["sessions"]![0]!["endReason"]!);
    }

    [Fact]
    public void Layers_AreVisitsWithEventsAndMaps()
    {
        var layers = Game.RunInfo(played.Run)["layers"]!.AsArray();
        // Layer 1 comes with the new game, and each of the two descend commands adds one more.
        Assert.Equal([1, 2, 3], layers.Select(l => (int)l!["layer"]!));
        Assert.Equal(["Entered layer 1: Upper Caves", "Entered layer 2: Fungal Hollow [Damp]", "Entered layer 3: Flooded Tunnels [Irradiated]"],
            played.OfType("layer_enter").Select(e => (string)e["msg"]!));
        var map = layers[1]!["map"]!;
        using var gz = new GZipStream(File.OpenRead(Path.Combine(played.Run, (string)map["file"]!)), CompressionMode.Decompress);
        var bytes = new MemoryStream();
        gz.CopyTo(bytes);
        // The decompressed map holds one byte per cell, doubled when liquids are stored. For
        // example, a 100 by 50 map with liquids must decompress to 10000 bytes.
        Assert.Equal((int)map["width"]! * (int)map["height"]! * ((bool)map["liquids"]! ? 2 : 1), bytes.Length);
        // The third layer was entered with the maps turned off.
        Assert.Null(layers[2]!["map"]);
        // Map files are named by layer, so the third layer's would be map-003.bin.gz.
        Assert.False(File.Exists(Path.Combine(played.Run, "map-003.bin.gz")));
    }

    [Fact]
    public void GameEvents_AreRecorded()
    {
        // xUnit's Subset takes the superset first. Every listed type must therefore have occurred,
        // and other types may occur as well.
        Assert.Subset(Game.Types(played.Events).ToHashSet(), new HashSet<string>
        {
            "speech", "achievement", "use_item", "wear", "eat", "drink", "vomit", "vomit_blood", "last_stand", "moodle_snapshot",
            "moodle_on", "moodle_change", "moodle_off", "craft", "unconscious_on", "unconscious_off", "danger_on",
            "danger_off", "limb_broken_on", "bleeding_on", "bleeding_off", "skill_up", "skill_down",
        });
        // The third bottle of water did not fit: nothing was made, so nothing was crafted.
        Assert.Equal(["Crafted Knife", "Crafted Water ×60", "Crafted Water ×60"], played.OfType("craft").Select(e => (string)e["msg"]!));
    }

    [Fact]
    public void Speech_RepeatedWithin20Seconds_IsLeftOut()
    {
        var speech = played.OfType("speech");
        // Of the three identical sayings, the first two came back to back, so the second is left
        // out. The third, near the end, comes at least 20 seconds later. The empty say yields no
        // speech event.
        Assert.Equal(2, speech.Count);
        Assert.True((double)speech[1]["t"]! - (double)speech[0]["t"]! >= 20);
    }

    [Fact]
    public void Eating_Within3Seconds_IsOneEvent()
    {
        // eat 10 and eat 15 fall within 3 seconds and merge into +25, with the drink between them.
        // After wait 4, eat 5 starts a new event.
        Assert.Equal(["Ate (food +25)", "Ate (food +5)"], played.OfType("eat").Select(e => (string)e["msg"]!));
        Assert.Equal("Drank (water +20)", (string)played.OfType("drink").Single()["msg"]!);
    }

    [Fact]
    public void Danger_HasToLast1_5Seconds()
    {
        var hypoxia = played.Events.Where(e => (string?)e["data"]?["key"] == "hypoxia").ToList();
        // Only one on and off pair may occur, so the one-second dip at 60 must not have produced
        // one.
        Assert.Equal(["danger_on", "danger_off"], Game.Types(hypoxia));
    }

    [Fact]
    public void Bleeding_StartsAbove0_02AndStopsAt0_005()
    {
        // 0.03 starts the bleeding. 0.01 is still above the stop level, so it goes on. 0.004 stops
        // it, so the two events lie at least the two 5-second waits apart.
        var leg = played.Events.Where(e => (string?)e["data"]?["limb"] == "Left leg" && ((string)e["type"]!).StartsWith("bleeding")).ToList();
        Assert.Equal(["bleeding_on", "bleeding_off"], Game.Types(leg).Take(2));
        Assert.True((double)leg[1]["t"]! - (double)leg[0]["t"]! >= 10);
    }

    [Fact]
    public void DamageSources_AreLabelled()
    {
        // As above, every listed label must occur among the recorded damage labels.
        Assert.Subset(played.OfType("damage").Select(e => (string)e["data"]!["label"]!).ToHashSet(),
            new HashSet<string> { "Item: Syringe", "Fall or impact", "Unknown source", "Console command", "Explosion" });
        // Without the multiplayer mod its assembly is not loaded, so only the game's own writers are measured.
        Assert.Contains("Patched 8 damage methods", played.Output);
    }

    [Fact]
    public void Marker_IsAnEventAndFlashes()
    {
        // The marker comes from the press F8 command. Its id is expected as m1-1.
        var marker = Assert.Single(played.OfType("marker"));
        Assert.Equal("m1-1", (string)marker["data"]!["id"]!);
        // The REC sign with its layer, at the lower right as set, with the marker's flash beside it.
        var sign = Regex.Match(played.Output, @"\[screen\] (\d+),(\d+) ● REC L3   ⚑ Marker 1 added");
        Assert.True(sign.Success, played.Output);
        // Both screen coordinates of the sign must exceed these values, as the fixture set the
        // lower-right position.
        Assert.True(int.Parse(sign.Groups[1].Value) > 960 && int.Parse(sign.Groups[2].Value) > 540);
    }

    [Fact]
    public void MedicalArt_IsWrittenOnceAndOnlyWhenChanged()
    {
        var folder = Path.Combine(played.Game.Data, "medical");
        var layout = Game.Json(Path.Combine(folder, "layout.json"));
        Assert.Equal(6, layout["limbs"]!.AsArray().Count);
        Assert.Equal(101, layout["bleedGradient"]!.AsArray().Count);
        foreach (var limb in layout["limbs"]!.AsArray())
            Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(folder, (string)limb!["fill"]!["file"]!))[0]);
        // The backreference makes the changed count equal the picture count on the first start.
        // The second start must change none.
        Assert.Matches(@"Saved the medical screen art: (\d+) pictures, \1 changed\.", played.Output);
        Assert.Matches(@"Saved the medical screen art: \d+ pictures, 0 changed\.", played.Again);
    }

    [Fact]
    public void SpeciesPictures_AreWritten()
    {
        foreach (var type in new[] { 0, 1, 2 })
            Assert.Equal("PNG"u8.ToArray(), File.ReadAllBytes(Path.Combine(played.Game.Data, "species", type + ".png"))[1..4]);
        Assert.Contains("Saved the species pictures: 3 changed.", played.Output);
        Assert.Contains("Saved the species pictures: 0 changed.", played.Again);
    }
}

public sealed class PluginTests
{
    /// <summary>
    /// One 20-point hit to the head, then 11 seconds; the cause-of-death theory repeats it ten
    /// times.
    /// </summary>
    const string Blows = "hurt Head 20;wait 11;";

    [Fact]
    public void Load_MovesOldSettingsBindsEverySettingAndMarksCrashedRuns()
    {
        var game = new Game();
        // The settings are moved to a file under an older name, plus one setting that must survive
        // the move into the current file.
        var old = Path.Combine(Path.GetDirectoryName(game.Config)!, "casualtiesknown.casualtiesanalyzer.cfg");
        File.Move(game.Config, old);
        File.AppendAllText(old, "[Recording]\nRecordSpeech = false\n");
        var crashed = Directory.CreateDirectory(Path.Combine(game.Data, "runs", "20260101-000000-abcdef")).FullName;
        // A run left as active from an earlier session. Loading must mark it interrupted, with
        // crash as its end reason.
        File.WriteAllText(Path.Combine(crashed, "run.json"), """{"runId":"20260101-000000-abcdef","status":"active","sessions":[{"index":1}]}""");
        // The data folder lies in the user's profile, which the log leaves out.
        game.Env["HOME"] = game.Dir;

        var output = game.Play();

        Assert.False(File.Exists(old));
        var config = File.ReadAllText(game.Config);
        Assert.Contains("RecordSpeech = false", config);
        // Every setting must be written to the config file with its key, even those only bound and
        // never set.
        foreach (var key in new[] { "DataDirectory", "SampleInterval", "LimbSampleInterval", "MarkerKey", "ShowIndicator", "IndicatorPosition",
                     "RecordRuns", "RecordMultiplayer", "RecordTutorial", "RecordLayerMaps", "AttributeMultiplayerDamage", "DismissedUpdate" })
            Assert.Contains("\n" + key + " = ", config);
        // With HOME set to the game folder, the data folder Dir/data is logged as
        // %USERPROFILE%/data.
        Assert.Contains("CasualtiesAnalyzer 0.1.0.26 loaded. Run folder: %USERPROFILE%/data", output);
        Assert.DoesNotContain("Could not", output);
        var run = Game.RunInfo(crashed);
        Assert.Equal("interrupted", (string)run["status"]!);
        Assert.Equal("crash", (string)run["sessions"]![0]!["endReason"]!);
    }

    [Theory]
    [InlineData("", "newgame 0 tutorial", false)]
    [InlineData("[Recording]\nRecordTutorial = true", "newgame 0 tutorial", true)]
    [InlineData("[Recording]\nRecordRuns = false", "newgame 0", false)]
    public void Recording_FollowsTheSettings(string settings, string newGame, bool recorded)
    {
        var game = new Game(settings);
        game.Play(newGame, "wait 2", "menu");
        Assert.Equal(recorded ? 1 : 0, game.Runs.Length);
    }

    [Fact]
    public void Death_WritesTheReportWithItsReceiptAndRevival()
    {
        var game = new Game();
        // A 300-strength explosion kills. Setting the brain back to 50 and alive to true then
        // counts as a revival.
        game.Play("newgame 0", "wait 3", "explode 300", "wait 5", "set brainHealth 50", "set alive true", "wait 1", "menu");
        var run = Assert.Single(game.Runs);
        var report = Game.Json(Path.Combine(run, "death-1.json"));
        var cause = report["cause"]!;
        Assert.Equal(["Killed by explosion", "One large brain injury", "high"],
            new[] { cause["primary"], cause["mechanism"], cause["confidence"] }.Select(c => (string)c!));
        Assert.StartsWith("Died on layer 1, 24 m deep", (string)cause["summary"]!);
        Assert.Contains("Damage from explosion in the last 3 minutes", report["contributing"]!.AsArray().Select(c => (string)c!));
        Assert.Equal("YOU DIED", (string)report["receipt"]![0]!);
        Assert.Equal(0, (double)report["finalVitals"]!["brainHealth"]!);
        Assert.Equal(6, report["limbs"]!.AsArray().Count);
        Assert.Equal("Explosion", (string)report["recentHits"]![0]!["label"]!);
        var death = Game.RunInfo(run)["deaths"]![0]!;
        Assert.True((bool)death["revived"]!);
        Assert.Equal(["death", "receipt", "revived"], Game.Types(Game.Events(run)).Where(t => t is "death" or "receipt" or "revived"));
    }

    [Theory]
    [InlineData("Self-destruct", "The implant exploded", "selfdestruct;wait 8")]
    [InlineData("Killed by fall or impact", "Many brain injuries", Blows + Blows + Blows + Blows + Blows + Blows + Blows + Blows + Blows + Blows)]
    [InlineData("Stopped breathing", "Circulatory collapse", "set breathing false;wait 150")]
    public void CauseOfDeath_FollowsTheOrder(string primary, string mechanism, string killing)
    {
        var game = new Game();
        // Every Blows string ends with a semicolon, so splitting with RemoveEmptyEntries drops the
        // empty pieces and leaves only commands.
        game.Play(["newgame 0", "wait 3", .. killing.Split(';', StringSplitOptions.RemoveEmptyEntries), "menu"]);
        var run = Assert.Single(game.Runs);
        var cause = Game.Json(Path.Combine(run, "death-1.json"))["cause"]!;
        Assert.Equal(primary, (string)cause["primary"]!);
        Assert.Equal(mechanism, (string)cause["mechanism"]!);
        var info = Game.RunInfo(run);
        // The run's status detail repeats the primary cause.
        Assert.Equal(["dead", primary], new[] { info["status"], info["statusDetail"] }.Select(s => (string)s!));
    }

    [Fact]
    public void Finish_CompletesTheRun()
    {
        var game = new Game();
        // finish ends the game as escaped, which completes the run.
        game.Play("newgame 0", "wait 2", "finish", "wait 1", "menu");
        var info = Game.RunInfo(Assert.Single(game.Runs));
        Assert.Equal(["completed", "Escaped the facility"], new[] { info["status"], info["statusDetail"] }.Select(s => (string)s!));
        Assert.Equal("Escaped the facility", (string)info["ending"]!["receipt"]![2]!);
        Assert.Equal("completed", (string)info["sessions"]![0]!["endReason"]!);
        Assert.Contains("run_complete", Game.Types(Game.Events(game.Runs[0])));
    }

    [Fact]
    public void SaveAndExit_ThenLoad_ContinuesTheRun()
    {
        var game = new Game();
        // exit saves and quits. The run is suspended, and the save link file names the run for the
        // next load.
        game.Play("newgame 0", "wait 2", "exit");
        var run = Assert.Single(game.Runs);
        var id = Path.GetFileName(run);
        Assert.Equal(["suspended", "Saved and quit"], new[] { Game.RunInfo(run)["status"], Game.RunInfo(run)["statusDetail"] }.Select(s => (string)s!));
        Assert.Equal(id, (string)Game.Json(game.SaveLink)["links"]![0]!["runId"]!);

        // Loading the saved game continues the same run as its second session.
        game.Play("loadgame", "wait 2", "saveandquit");
        Assert.Equal(2, Game.RunInfo(run)["sessions"]!.AsArray().Count);
        var second = Game.Events(run, 2);
        Assert.Equal("Continued from save", (string)second[0]["msg"]!);
        Assert.Equal("saveandquit", (string)second.Single(e => (string)e["type"]! == "saved")["data"]!["command"]!);

        // A save the analyzer has no link for starts a new run.
        File.Delete(game.SaveLink);
        game.Play("loadgame", "wait 1", "menu");
        var fresh = game.Runs.Single(r => r != run);
        // A run started from a save without a link is marked as such.
        Assert.True((bool)Game.RunInfo(fresh)["resumedFromUnlinkedSave"]!);
        Assert.Equal("Continued an unrecorded save", (string)Game.Events(fresh)[0]["msg"]!);
    }

    [Fact]
    public void SaveLink_IsUsedOnce_ReadsTheOldForm_KeepsADamagedFile()
    {
        var game = new Game();
        game.Play("newgame 0", "wait 2", "exit");
        var run = Assert.Single(game.Runs);
        // The older file held a single link as the whole object.
        File.WriteAllText(game.SaveLink, Game.Json(game.SaveLink)["links"]![0]!.ToJsonString());
        game.Play("loadgame", "wait 1", "menu");
        Assert.Equal(2, Game.RunInfo(run)["sessions"]!.AsArray().Count);
        // Once used, the link file is deleted.
        Assert.False(File.Exists(game.SaveLink));

        // An unreadable link file is kept beside as .bad. Exiting then writes a fresh link for the
        // new run it started.
        File.WriteAllText(game.SaveLink, "{ damaged");
        game.Play("loadgame", "wait 1", "exit");
        Assert.Equal("{ damaged", File.ReadAllText(game.SaveLink + ".bad"));
        var fresh = game.Runs.Single(r => r != run);
        Assert.Equal(Path.GetFileName(fresh), (string)Game.Json(game.SaveLink)["links"]![0]!["runId"]!);
    }

    [Fact]
    public void ConsoleCommands_ShowAndSetTheirSettings()
    {
        var game = new Game();
        var output = game.Play("cu_analyzer_indicator", "cu_analyzer_indicator off", "cu_analyzer_indicator maybe", "cu_analyzer_indicator",
            "cu_analyzer_indicator YES", "cu_analyzer_record 0", "cu_analyzer_record_maps no", "cu_analyzer_record_mp", "cu_analyzer_dismiss_update");
        // Keeps only the commands' answers, in order. Tagged lines such as the tray's, the startup
        // lines and the main menu's lines are dropped.
        var answers = output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('[') && !l.StartsWith("CasualtiesAnalyzer") && !l.StartsWith("Main menu")).ToArray();
        // An invalid value leaves the setting as it was, and YES is accepted regardless of case.
        // Without the multiplayer mod, the multiplayer command answers with an error.
        Assert.Equal(["REC sign: on", "REC sign: off", "Error: \"maybe\" is not on or off (true/false).", "REC sign: off",
            "REC sign: on", "Recording: off", "Layer maps: off", "Error: Together is not installed.", "No update notice to hide."], answers);
        var config = File.ReadAllText(game.Config);
        // The file holds the last value set: on, from YES.
        Assert.Contains("ShowIndicator = true", config);
        Assert.Contains("RecordRuns = false", config);
        Assert.Contains("RecordLayerMaps = false", config);
    }

    [Fact]
    public void UpdateNotice_OnTheMainMenuUntilDismissed()
    {
        using var published = new VersionFile("0.2.0");
        var game = new Game();
        // Points the plugin's version check at the local file, which says 0.2.0.
        game.Env["CASUALTIESANALYZER_VERSION_URL"] = published.Url;
        const string Notice = "CasualtiesAnalyzer 0.2.0 is out. Type cu_analyzer_dismiss_update in the console to hide this.";
        using (var first = game.Start())
        {
            // The check runs in the background, so screen is sent again and again until the notice
            // shows.
            Assert.True(Launched.Until(() =>
            {
                first.Send("screen");
                return first.Out.Contains(Notice);
            }), first.Out);
            first.Send("newgame 0", "wait 1", "screen", "menu", "cu_analyzer_dismiss_update", "screen", "cu_analyzer_dismiss_update");
            first.CloseInput();
            first.WaitForExit();
            // Not in the game, and gone once dismissed.
            Assert.DoesNotContain(Notice, first.Out[first.Out.IndexOf("New run:")..]);
            // The first dismissal hides the notice; the second finds nothing left to hide.
            Assert.Contains("Update message hidden until next version.\nNo update notice to hide.", first.Out);
        }
        // The dismissed version is saved in the settings, which the second start reads.
        Assert.Contains("DismissedUpdate = 0.2.0", File.ReadAllText(game.Config));

        using var second = game.Start();
        // The check starts with the first frame.
        second.Send("screen");
        // The second request to the version file comes from this start. The short sleep gives its
        // answer time to be handled before the screens are printed.
        Assert.True(Launched.Until(() => published.Served == 2));
        Thread.Sleep(300);
        second.Send("screen", "screen");
        second.CloseInput();
        second.WaitForExit();
        // The answer names the dismissed version, so no notice appears.
        Assert.DoesNotContain("is out", second.Out);
    }
}
