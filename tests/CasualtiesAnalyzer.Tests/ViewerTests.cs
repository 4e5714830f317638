/*
 * The viewer, started as a process on a free port with a data folder of its own, and called over
 * HTTP as the page calls it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace CasualtiesAnalyzer.Tests;

/// <summary>A viewer process and a client for it.</summary>
sealed class Viewer : IDisposable
{
    /// <summary>
    /// Chosen by the caller when given, so a second viewer can be pointed at the port of a running
    /// one or at a port held by another program; otherwise a free port is picked.
    /// </summary>
    public readonly int Port;
    public readonly Launched Process;
    public readonly HttpClient Http;

    /// <summary>
    /// When data is null no --data argument is passed and the viewer takes its folder from the
    /// environment instead. The update check is off unless asked for, and waitForStart false is for
    /// processes that are expected to exit without ever showing the tray.
    /// </summary>
    public Viewer(string? data, IDictionary<string, string>? env = null, int? port = null, bool updateCheck = false, bool waitForStart = true)
    {
        Port = port ?? Launched.FreePort();
        var args = new List<string> { "--port", Port.ToString(), "--no-browser" };
        if (data is not null) args.InsertRange(0, ["--data", data]);
        if (!updateCheck) args.Add("--no-update-check");
        Process = Launched.Start(Launched.Output("src/Viewer", "CasualtiesAnalyzer.Viewer"), args, env);
        // The base address ends in a slash, so relative paths such as "api/version" resolve under
        // the viewer's root on loopback.
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
        // The viewer counts as started once its output contains the tray menu line; on failure the
        // message carries both output streams.
        if (waitForStart)
            Assert.True(Launched.Until(() => Process.Out.Contains("[tray] menu")), "The viewer did not start.\n" + Process.Out + Process.Err);
    }

    /// <summary>
    /// Blocking on Result wraps a refused connection in an AggregateException, which is read here
    /// as "not answering", as is any status outside the success range.
    /// </summary>
    public bool Answers()
    {
        try { return Http.GetAsync("api/version").Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    public void Dispose()
    {
        Process.Dispose();
        Http.Dispose();
    }
}

/// <summary>
/// A data folder as the plugin leaves it: an old dead run with two deaths, a map and notes, and a
/// newer run still being written.
/// </summary>
public sealed class ViewerFixture : IDisposable
{
    /// <summary>
    /// Both runs sit under runs/&lt;id&gt;; the listing test expects LiveRun first.
    /// </summary>
    public const string DeadRun = "20260101-100000-aaaaaa";
    public const string LiveRun = "20260102-100000-bbbbbb";
    /// <summary>
    /// Meta (38 characters) and Event (54) are complete newline-ended lines, while Partial has no
    /// newline, like a record still being written. All are ASCII, so the lengths are also byte
    /// offsets: 38 is the start of Event and 92 the end of the complete lines.
    /// </summary>
    public const string Meta = "{\"k\":\"meta\",\"vitals\":[\"brainHealth\"]}\n";
    public const string Event = "{\"k\":\"e\",\"t\":1.5,\"c\":\"death\",\"msg\":\"Died: Explosion\"}\n";
    public const string Partial = "{\"k\":\"s\",\"t\":2";

    public readonly string Data = Launched.TempDir();
    internal readonly Viewer Viewer;

    public ViewerFixture()
    {
        var dead = Directory.CreateDirectory(Path.Combine(Data, "runs", DeadRun)).FullName;
        // The third death names ../run.json rather than a death-N.json file and is expected to be
        // dropped. Only session 1 and one 2 by 2 map are listed, so session 2 and map 2 must be
        // not found.
        File.WriteAllText(Path.Combine(dead, "run.json"), $$$"""
            {"runId":"{{{DeadRun}}}","status":"dead","statusDetail":"Killed by an explosion","runSettings":{"seed":5},
             "sessions":[{"index":1,"file":"session-001.ndjson"}],
             "layers":[{"ordinal":1,"layer":1,"map":{"file":"map-001.bin.gz","width":2,"height":2,"liquids":false}}],
             "deaths":[{"index":1,"file":"death-1.json"},{"index":2,"file":"death-2.json"},{"index":3,"file":"../run.json"}]}
            """);
        File.WriteAllText(Path.Combine(dead, "death-1.json"), """{"deathIndex":1,"cause":{"primary":"Killed by an explosion"}}""");
        File.WriteAllText(Path.Combine(dead, "death-2.json"), """{"deathIndex":2,"cause":{"primary":"Blood loss"}}""");
        File.WriteAllText(Path.Combine(dead, "annotations.json"), """{"notes":"first try"}""");
        File.WriteAllText(Path.Combine(dead, "session-001.ndjson"), Meta + Event + Partial);
        // A scratch file that the export is expected to leave out.
        File.WriteAllText(Path.Combine(dead, "death-3.json.tmp"), "{");
        // The using block closes the gzip stream before the write time is changed; the four bytes
        // fill the 2 by 2 map.
        using (var gz = new GZipStream(File.Create(Path.Combine(dead, "map-001.bin.gz")), CompressionMode.Compress))
            gz.Write([1, 0, 0, 1]);
        // Done after run.json is written, since writing it again would reset the time; no later
        // step touches that file.
        File.SetLastWriteTimeUtc(Path.Combine(dead, "run.json"), DateTime.UtcNow.AddDays(-1));

        var live = Directory.CreateDirectory(Path.Combine(Data, "runs", LiveRun)).FullName;
        // The live run has no sessions and no annotations file, so the annotations test starts
        // from nothing here.
        File.WriteAllText(Path.Combine(live, "run.json"), $"{{\"runId\":\"{LiveRun}\",\"status\":\"active\",\"runSettings\":{{\"seed\":6}},\"sessions\":[]}}");

        Directory.CreateDirectory(Path.Combine(Data, "medical"));
        File.WriteAllText(Path.Combine(Data, "medical", "layout.json"), """{"formatVersion":1,"limbs":[]}""");
        Directory.CreateDirectory(Path.Combine(Data, "species"));
        // Only species 1 exists, so the tests expect 0.png and 3.png to be not found.
        File.WriteAllBytes(Path.Combine(Data, "species", "1.png"), [0x89, (byte)'P', (byte)'N', (byte)'G']);

        // The data folder comes from the environment, as when no --data is given.
        Viewer = new Viewer(null, new Dictionary<string, string> { ["CASUALTIESANALYZER_DATA"] = Data });
    }

    public void Dispose() => Viewer.Dispose();
}

/// <summary>
/// xUnit builds one ViewerFixture for all tests in this class, so they share one viewer and one
/// data folder, and an annotation saved by one test stays visible to the others.
/// </summary>
public sealed class ViewerApiTests(ViewerFixture fixture) : IClassFixture<ViewerFixture>
{
    readonly HttpClient _http = fixture.Viewer.Http;

    /// <summary>
    /// GetStringAsync throws on an error status, so checks that expect a failure go through Status
    /// instead.
    /// </summary>
    string Get(string url) => _http.GetStringAsync(url).Result;
    HttpStatusCode Status(string url) => _http.GetAsync(url).Result.StatusCode;

    [Fact]
    public void Start_ShowsTheTrayAndReportsItsVersion()
    {
        Assert.Contains("[tray] menu: Open viewer | CasualtiesAnalyzer website | Nexus Mods page | Quit", fixture.Viewer.Process.Out);
        // Compared as an exact string, so key order and whitespace in the reply matter.
        Assert.Equal("""{"app":"CasualtiesAnalyzer","version":"0.1.0.26"}""", Get("api/version"));
    }

    [Fact]
    public void Page_IsServedAtRoot()
    {
        Assert.Contains("<title>CasualtiesAnalyzer</title>", Get("/"));
        Assert.Contains("api/runs", Get("app.js"));
    }

    [Fact]
    public void Runs_NewestFirst_WithLive_WithoutRunSettings()
    {
        // The listing leaves out runSettings, though the single-run reply keeps them.
        var runs = JsonNode.Parse(Get("api/runs"))!.AsArray();
        Assert.Equal([ViewerFixture.LiveRun, ViewerFixture.DeadRun], runs.Select(r => (string)r!["runId"]!));
        Assert.Equal([true, false], runs.Select(r => (bool)r!["live"]!));
        Assert.All(runs, r => Assert.Null(r!["runSettings"]));
    }

    [Fact]
    public void Run_HasItsDeathReportsAndAnnotations()
    {
        // The run reply joins run.json with the parsed death files and annotations.json.
        var run = JsonNode.Parse(Get("api/runs/" + ViewerFixture.DeadRun))!;
        // The third death names a file outside the death-N.json shape, and is left out.
        Assert.Equal(["Killed by an explosion", "Blood loss"],
            run["deathReports"]!.AsArray().Select(d => (string)d!["cause"]!["primary"]!));
        Assert.Equal("first try", (string)run["annotations"]!["notes"]!);
        Assert.Equal(5, (int)run["runSettings"]!["seed"]!);
    }

    /// <summary>
    /// An unknown but well-formed id, an encoded path climb and an id with a dot must all get 404.
    /// </summary>
    [Theory]
    [InlineData("api/runs/20260103-100000-cccccc")]
    [InlineData("api/runs/..%2Fruns")]
    [InlineData("api/runs/a.b")]
    public void Run_UnknownOrBadId_IsNotFound(string url) => Assert.Equal(HttpStatusCode.NotFound, Status(url));

    [Fact]
    public void Session_GivesCompleteLinesFromTheOffset()
    {
        // With offset 38 the reply is the Event line alone, and the next offset is 38 + 54 = 92.
        var response = _http.GetAsync($"api/runs/{ViewerFixture.DeadRun}/sessions/1?offset={ViewerFixture.Meta.Length}").Result;
        Assert.Equal(ViewerFixture.Event, response.Content.ReadAsStringAsync().Result);
        Assert.Equal((ViewerFixture.Meta + ViewerFixture.Event).Length.ToString(), response.Headers.GetValues("X-Next-Offset").Single());
    }

    [Fact]
    public void Session_OffsetsAtOrPastTheEnd()
    {
        // 92 is the end of the last complete line; the unfinished 14-character Partial follows it.
        var complete = (ViewerFixture.Meta + ViewerFixture.Event).Length;
        // At the last complete line only the unfinished record is left, and it waits.
        var waiting = _http.GetAsync($"api/runs/{ViewerFixture.DeadRun}/sessions/1?offset={complete}").Result;
        Assert.Equal("", waiting.Content.ReadAsStringAsync().Result);
        Assert.Equal(complete.ToString(), waiting.Headers.GetValues("X-Next-Offset").Single());
        // Past the end of the file the reading starts again from the beginning.
        var restarted = _http.GetAsync($"api/runs/{ViewerFixture.DeadRun}/sessions/1?offset=100000").Result;
        Assert.Equal(ViewerFixture.Meta + ViewerFixture.Event, restarted.Content.ReadAsStringAsync().Result);
        // Session 2 is not listed in run.json.
        Assert.Equal(HttpStatusCode.NotFound, Status($"api/runs/{ViewerFixture.DeadRun}/sessions/2"));
    }

    [Fact]
    public void Map_IsServedAsWritten()
    {
        // The bytes arrive still compressed and are unpacked here, which shows the file was sent
        // as stored.
        var bytes = _http.GetByteArrayAsync($"api/runs/{ViewerFixture.DeadRun}/maps/1").Result;
        using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        var plain = new MemoryStream();
        gz.CopyTo(plain);
        Assert.Equal([1, 0, 0, 1], plain.ToArray());
        Assert.Equal(HttpStatusCode.NotFound, Status($"api/runs/{ViewerFixture.DeadRun}/maps/2"));
    }

    /// <summary>
    /// The content type is a parameter so that the refusal test can send a type other than JSON.
    /// </summary>
    HttpStatusCode Put(string id, string body, string type) =>
        _http.PutAsync($"api/runs/{id}/annotations", new StringContent(body, Encoding.UTF8, type)).Result.StatusCode;

    [Fact]
    public void Annotations_AreSavedAndComeBack()
    {
        // 204 No Content on success; the following GET shows that the notes were stored for the
        // live run.
        Assert.Equal(HttpStatusCode.NoContent, Put(ViewerFixture.LiveRun, """{"notes":"died to the drone"}""", "application/json"));
        Assert.Equal("died to the drone", (string)JsonNode.Parse(Get("api/runs/" + ViewerFixture.LiveRun))!["annotations"]!["notes"]!);
    }

    [Fact]
    public void Annotations_AreRefused()
    {
        // Wrong media type gives 415, malformed JSON and a JSON array give 400, and an unknown run
        // gives 404.
        Assert.Equal(HttpStatusCode.UnsupportedMediaType, Put(ViewerFixture.LiveRun, "{}", "text/plain"));
        Assert.Equal(HttpStatusCode.BadRequest, Put(ViewerFixture.LiveRun, "{notes", "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, Put(ViewerFixture.LiveRun, "[1]", "application/json"));
        Assert.Equal(HttpStatusCode.NotFound, Put("20260103-100000-cccccc", "{}", "application/json"));
    }

    /// <summary>
    /// Sorted so that the names can be compared with a fixed alphabetical list whatever order the
    /// archive holds them in.
    /// </summary>
    static string[] Entries(byte[] zip) =>
        new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.FullName).Order().ToArray();

    [Fact]
    public void Export_ZipsTheRunsWithoutScratchFiles()
    {
        var one = Entries(_http.GetByteArrayAsync($"api/runs/{ViewerFixture.DeadRun}/export").Result);
        // Each entry is prefixed with its run id; death-3.json.tmp must not be among them.
        Assert.Equal(new[] { "annotations.json", "death-1.json", "death-2.json", "map-001.bin.gz", "run.json", "session-001.ndjson" }
            .Select(f => ViewerFixture.DeadRun + "/" + f), one);
        // The full export includes the live run as well as the dead one.
        var all = Entries(_http.GetByteArrayAsync("api/export").Result);
        Assert.Contains(ViewerFixture.LiveRun + "/run.json", all);
        Assert.DoesNotContain(all, e => e.EndsWith(".tmp"));
    }

    [Fact]
    public void SpeciesAndMedicalFiles_AreServed()
    {
        var species = _http.GetAsync("api/species/1.png").Result;
        Assert.Equal("image/png", species.Content.Headers.ContentType!.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, Status("api/species/0.png"));
        Assert.Equal(HttpStatusCode.NotFound, Status("api/species/3.png"));
        Assert.Contains("formatVersion", Get("api/medical/layout.json"));
        // Differs from the served file only by case, and must be not found.
        Assert.Equal(HttpStatusCode.NotFound, Status("api/medical/Layout.json"));
    }
}

public sealed class ViewerStartTests
{
    [Fact]
    public void SecondStart_SameVersionRunning_EndsAndLeavesItServing()
    {
        var data = Launched.TempDir();
        using var first = new Viewer(data);
        // Same data folder and same port as the first; the value compared with 0 is taken as the
        // exit code.
        using var second = new Viewer(data, port: first.Port, waitForStart: false);
        Assert.Equal(0, second.Process.WaitForExit(30));
        // The second process must quit before building a tray, and the first must still answer
        // afterwards.
        Assert.DoesNotContain("[tray]", second.Process.Out);
        Assert.True(first.Answers());
    }

    [Fact]
    public void SecondStart_OtherProgramOnPort_IsAnError()
    {
        // Port 0 lets the system choose; the listener takes connections but never speaks HTTP.
        var other = new TcpListener(IPAddress.Loopback, 0);
        other.Start();
        try
        {
            using var viewer = new Viewer(Launched.TempDir(), port: ((IPEndPoint)other.LocalEndpoint).Port, waitForStart: false);
            // The port answers no HTTP at all; the probe gives up after its timeout.
            viewer.Process.WaitForExit(30);
            Assert.Contains("Another program is using port", viewer.Process.Err);
        }
        finally
        {
            // Stopped in finally so the port is released even when an assertion fails.
            other.Stop();
        }
    }

    [Fact]
    public void TrayQuit_StopsTheServer()
    {
        using var viewer = new Viewer(Launched.TempDir());
        // The text of the tray menu entry, sent to the process as input.
        viewer.Process.Send("Quit");
        Assert.Equal(0, viewer.Process.WaitForExit(30));
        // After exit the port refuses connections, so Answers returns false.
        Assert.False(viewer.Answers());
    }

    [Fact]
    public void UpdateCheck_KeptVersionIsNotAskedAgain()
    {
        using var published = new VersionFile("0.2.0");
        var env = new Dictionary<string, string>
        {
            ["CASUALTIESANALYZER_VERSION_URL"] = published.Url,
            ["XDG_DATA_HOME"] = Launched.TempDir(),
        };
        // XDG_DATA_HOME points into a temporary folder, so the settings file is written there and
        // not into the user's own data.
        var settings = Path.Combine(env["XDG_DATA_HOME"], "CasualtiesAnalyzer", "viewer-settings.json");

        using (var first = new Viewer(Launched.TempDir(), env, updateCheck: true))
        {
            // Waits for the second choice of the update prompt before answering it.
            Assert.True(Launched.Until(() => first.Process.Out.Contains("2) Keep using 0.1.0.26")), first.Process.Out);
            Assert.Contains("Version 0.2.0 is available. You have version 0.1.0.26.", first.Process.Out);
            // Choosing "2" keeps the current version, and the dismissed version is written to the
            // settings file.
            first.Process.Send("2");
            Assert.True(Launched.Until(() => File.Exists(settings)));
            Assert.Equal("0.2.0", (string)JsonNode.Parse(File.ReadAllText(settings))!["dismissedUpdate"]!);
        }

        using var second = new Viewer(Launched.TempDir(), env, updateCheck: true);
        // A Served count of 2 means the second viewer also fetched the published version.
        Assert.True(Launched.Until(() => published.Served == 2));
        // Leaves time for a prompt to be printed before checking that none appeared.
        Thread.Sleep(500);
        Assert.DoesNotContain("[dialog]", second.Process.Out);
    }
}
