using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Reading side of the CasualtiesAnalyzer result tree: discovers runs under
/// <c>&lt;dataDir&gt;\runs\</c> and serves their files as JSON. The only thing it writes is a
/// run's annotations.
/// </summary>
internal sealed class RunFiles {
    /// <summary>A run is "live" while one of its timestamped files is newer than this.</summary>
    private static readonly TimeSpan LiveWindow = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Run ids come out of the URL, so only ever accept the shape the run folder actually has.
    /// </summary>
    private static readonly Regex SafeId = new(@"^[A-Za-z0-9_-]{1,80}$", RegexOptions.Compiled);

    public RunFiles(string dataDir) => RunsDir = Path.Combine(dataDir, "runs");

    public string RunsDir { get; }

    private string? RunDir(string id) {
        if (!SafeId.IsMatch(id)) return null;
        string dir = Path.Combine(RunsDir, id);
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>
    /// Reads a JSON object, retrying briefly while the writer still holds the file.
    /// Missing or invalid files come back as null.
    /// </summary>
    private static JsonObject? ReadJson(string path) {
        if (!File.Exists(path)) return null;
        for (int attempt = 0; attempt < 3; attempt++) {
            try {
                using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return JsonNode.Parse(file) as JsonObject;
            } catch (IOException) {
                Thread.Sleep(50);
            } catch (JsonException) {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// An active run counts as live while run.json or one of its session files was written recently.
    /// </summary>
    private static void Decorate(JsonObject run, string dir) {
        bool live = false;
        if (run["status"]?.GetValue<string>() == "active") {
            DateTime latest = File.GetLastWriteTimeUtc(Path.Combine(dir, "run.json"));
            foreach (string file in Directory.EnumerateFiles(dir, "session-*.ndjson")) {
                DateTime written = File.GetLastWriteTimeUtc(file);
                if (written > latest) latest = written;
            }
            live = DateTime.UtcNow - latest < LiveWindow;
        }
        run["live"] = live;
    }

    public JsonArray ListRuns() {
        var runs = new JsonArray();
        if (!Directory.Exists(RunsDir)) return runs;

        foreach (string dir in
                 Directory.EnumerateDirectories(RunsDir)
                     .OrderByDescending(d => d)) {
            JsonObject? run = ReadJson(Path.Combine(dir, "run.json"));
            if (run != null) {
                Decorate(run, dir);
                run.Remove("runSettings"); // only the single-run endpoint relays it
                runs.Add(run);
            }
        }
        return runs;
    }

    public JsonObject? GetRun(string id) {
        string? dir = RunDir(id);
        if (dir == null) return null;
        JsonObject? run = ReadJson(Path.Combine(dir, "run.json"));
        if (run == null) return null;
        Decorate(run, dir);

        // The raw death reports named in the run's death list; the viewer renders them client-side.
        var deathReports = new JsonArray();
        if (run["deaths"] is JsonArray deaths) {
            foreach (JsonNode? death in deaths) {
                string? name = death?["file"]?.GetValue<string>();
                if (name != null && Regex.IsMatch(name, @"^death-\d+\.json$")) {
                    if (ReadJson(Path.Combine(dir, name)) is { } report) deathReports.Add(report);
                }
            }
        }
        run["deathReports"] = deathReports;

        run["annotations"] = ReadJson(Path.Combine(dir, "annotations.json")) ?? new JsonObject();
        return run;
    }

    public (string chunk, long next)? ReadSession(string id, int index, long offset) {
        string? dir = RunDir(id);
        if (dir == null || index is < 1 or > 9999) return null;

        string path = Path.Combine(dir, $"session-{index:000}.ndjson");
        if (!File.Exists(path)) return null;

        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        if (offset < 0 || offset > file.Length) offset = 0;
        file.Seek(offset, SeekOrigin.Begin);

        // Only complete lines, up to the last newline; the page polls again with the returned offset.
        long fresh = file.Length - offset;
        if (fresh <= 0) return ("", offset);
        byte[] buffer = new byte[fresh];
        int read = 0;
        while (read < buffer.Length) {
            int got = file.Read(buffer, read, buffer.Length - read);
            if (got == 0) break;
            read += got;
        }
        int end = Array.LastIndexOf(buffer, (byte)'\n', read - 1);
        if (end < 0) return ("", offset); // no complete record yet — caller waits for the next poll
        return (Encoding.UTF8.GetString(buffer, 0, end + 1), offset + end + 1);
    }

    /// <summary>
    /// The absolute path of a layer map, or null when there is none.
    /// </summary>
    public string? MapPath(string id, int ordinal) {
        string? dir = RunDir(id);
        if (dir == null || ordinal is < 1 or > 9999) return null;
        string path = Path.Combine(dir, $"map-{ordinal:000}.bin.gz");
        return File.Exists(path) ? path : null;
    }

    public Stream? Export(string? id) {
        string? source = id is null ? Directory.Exists(RunsDir) ? RunsDir : null : RunDir(id);
        if (source == null) return null;

        var temp = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
                                  FileShare.None, 80 * 1024, FileOptions.DeleteOnClose);
        using (var zip = new ZipArchive(temp, ZipArchiveMode.Create, leaveOpen: true)) {
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)) {
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                    file.EndsWith(".crswap", StringComparison.OrdinalIgnoreCase))
                    continue; // Scratch files are not records.
                FileStream input;
                try {
                    input = new FileStream(file, FileMode.Open, FileAccess.Read,
                                           FileShare.Read | FileShare.Write | FileShare.Delete);
                } catch (IOException) {
                    continue;
                }
                using (input) {
                    ZipArchiveEntry entry = zip.CreateEntry(Path.GetRelativePath(RunsDir, file).Replace('\\', '/'),
                                                            CompressionLevel.Optimal);
                    entry.LastWriteTime = File.GetLastWriteTime(file);
                    using Stream output = entry.Open();
                    input.CopyTo(output);
                }
            }
        }
        temp.Position = 0;
        return temp;
    }

    public bool SaveAnnotations(string id, JsonObject body) {
        string? dir = RunDir(id);
        if (dir == null) return false;
        string path = Path.Combine(dir, "annotations.json");
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, body.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, overwrite: true);
        return true;
    }
}
