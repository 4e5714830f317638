/*
 * Starts a web host bound to the loopback address that serves an embedded static site and a JSON
 * and file API over a results folder, then keeps the process alive in a tray loop. Options come
 * from the arguments and an environment variable, and the port is checked before the host is
 * built. Every route forwards to one shared RunFiles instance, which holds only the runs path and
 * reads the disk afresh on each call. The host is started before any browser is opened, and it is
 * stopped and disposed once TrayApp.Run returns.
 */
using CasualtiesAnalyzer.Viewer;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// The top-level statement only awaits Run, so the process ends when Run completes.
await Run(args);

/// <summary>
/// Host wiring and entry point for CasualtiesAnalyzer.Viewer.exe.
///
/// The viewer is a small ASP.NET minimal API on 127.0.0.1 serving the embedded
/// static site plus a JSON API over the CasualtiesAnalyzer result tree in
/// Documents\CasualtiesAnalyzer\, behind a WinForms tray icon.
/// </summary>
public partial class Program {
    private static async Task Run(string[] args) {
        ViewerOptions options = ViewerOptions.Parse(args);
        string url = $"http://127.0.0.1:{options.Port}/";

        // A port that is already taken is handed to RunningViewer, which decides whether startup goes on.
        if (!RunningViewer.PortIsFree(options.Port)) {
            // When HandleTakenPort returns false, Run exits without building a host.
            if (!await RunningViewer.HandleTakenPort(options.Port, url, options.OpenBrowser, OpenInBrowser)) return;
        }

        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);
        builder.Services.Configure<HostFilteringOptions>(o => {
            o.AllowedHosts = ["127.0.0.1", "localhost"];
        });

        WebApplication app = builder.Build();

        // Embedded static site — no per-request disk reads.
        var files = new ManifestEmbeddedFileProvider(typeof(TrayApp).Assembly, "wwwroot");
        // UseDefaultFiles must come before UseStaticFiles so that "/" is rewritten to the default
        // page before the static handler looks for a file.
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
        app.UseStaticFiles(new StaticFileOptions {
            FileProvider = files,
            OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache"
        });

        var store = new RunFiles(options.DataDir);

        app.MapGet("/api/version", (HttpResponse response) => {
            response.Headers.CacheControl = "no-store";
            return Results.Json(new { app = "CasualtiesAnalyzer", version = RunningViewer.Current.ToString() });
        });
        app.MapGet("/api/runs", () => Results.Text(store.ListRuns().ToJsonString(), "application/json"));

        // Species portraits and medical images, served from the data folder without caching.
        app.MapGet("/api/species/{type:int}.png", (int type, HttpResponse response) => {
            // Only types 0, 1 and 2 are accepted, so /api/species/3.png returns 404 without
            // touching the disk.
            if (type is < 0 or > 2) return Results.NotFound();
            string p = Path.Combine(options.DataDir, "species", $"{type}.png");
            if (!File.Exists(p)) return Results.NotFound();
            response.Headers.CacheControl = "no-cache";
            return Results.File(p, contentType: "image/png", enableRangeProcessing: false);
        });
        app.MapGet("/api/medical/{name}", (string name, HttpResponse response) => {
            // The name may contain only lowercase letters, digits and hyphens plus one extension,
            // so "heart-1.png" passes while "../x.png" fails and the path cannot leave the medical
            // folder.
            if (!Regex.IsMatch(name, @"^[a-z0-9-]{1,40}\.(png|json)$")) return Results.NotFound();
            string p = Path.Combine(options.DataDir, "medical", name);
            if (!File.Exists(p)) return Results.NotFound();
            response.Headers.CacheControl = "no-cache";
            return Results.File(p, name.EndsWith(".png") ? "image/png" : "application/json",
                                    enableRangeProcessing: false);
        });

        app.MapGet("/api/runs/{id}", (string id) => {
            JsonObject? run = store.GetRun(id);
            // A 404 covers an id that fails the id pattern, a missing folder, and a missing or
            // unparsable run.json.
            return run is null ? Results.NotFound() : Results.Text(run.ToJsonString(), "application/json");
        });

        app.MapGet("/api/runs/{id}/sessions/{index:int}",
            (string id, int index, long? offset, HttpResponse response) => {
                (string chunk, long next)? result = store.ReadSession(id, index, offset ?? 0);
                if (result is null) return Results.NotFound();
                // The client sends this value back as the next offset. For example, with a file
                // holding "a\nb" and offset 0, the chunk is "a\n" and the next offset is 2.
                response.Headers["X-Next-Offset"] = result.Value.next.ToString();
                return Results.Text(result.Value.chunk, "application/x-ndjson");
            });

        app.MapGet("/api/runs/{id}/maps/{ordinal:int}", (string id, int ordinal, HttpResponse response) => {
            string? path = store.MapPath(id, ordinal);
            if (path is null) return Results.NotFound();
            response.Headers.CacheControl = "no-cache";
            // The gzip map is sent as raw octet-stream bytes, so the client decompresses it
            // itself.
            return Results.File(path, "application/octet-stream", enableRangeProcessing: false);
        });

        app.MapPut("/api/runs/{id}/annotations", async (string id, HttpRequest request) => {
            if (!request.HasJsonContentType()) return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);

            JsonNode? body;
            try {
                body = await JsonNode.ParseAsync(request.Body);
            } catch (JsonException) {
                return Results.BadRequest("Invalid JSON");
            }
            // Arrays and scalar values are rejected, and a stored object replaces the run's whole
            // annotations.json.
            if (body is not JsonObject o) return Results.BadRequest("Expected an object");
            return store.SaveAnnotations(id, o) ? Results.NoContent() : Results.NotFound();
        });

        app.MapGet("/api/export", () => {
            // A null id exports the entire runs folder. The returned stream is a delete-on-close
            // temp file, so the temp file disappears when the response disposes it.
            Stream? zip = store.Export(null);
            return zip is null
                ? Results.NotFound()
                : Results.File(zip, contentType: "application/zip",
                    fileDownloadName: $"CasualtiesAnalyzer-all-runs-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                    enableRangeProcessing: false);
        });

        app.MapGet("/api/runs/{id}/export", (string id) => {
            Stream? zip = store.Export(id);
            return zip is null
                ? Results.NotFound()
                : Results.File(zip, contentType: "application/zip",
                                  fileDownloadName: "CasualtiesAnalyzer-run-" + id + ".zip", enableRangeProcessing: false);
        });

        // Start first and navigate after the socket is really listening, so the tray never reports
        // success on a port something else holds.
        try {
            await app.StartAsync();
        } catch (Exception ex) {
            // A failure here, such as the port being taken, shows a dialog and ends Run before any
            // browser opens.
            Dialogs.ShowError("The viewer could not start.\n\n" + ex.Message);
            return;
        }
        if (options.OpenBrowser) OpenInBrowser(url);
        // The update check runs in the background and is not awaited.
        if (options.CheckForUpdate) _ = Task.Run(() => UpdateCheck.RunAsync(OpenInBrowser));

        TrayApp.Run(url, OpenInBrowser);
        // TrayApp.Run has returned, so the host gets five seconds to finish requests before it is
        // disposed.
        await app.StopAsync(TimeSpan.FromSeconds(5));
        await app.DisposeAsync();
    }

    internal static void OpenInBrowser(string url) {
        try {
            // UseShellExecute lets the system open the URL in the default handler instead of
            // treating it as a program to run.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        } catch (Exception ex) {
            Dialogs.ShowError($"Could not open your browser ({ex.Message}).\n\nGo to {url} in your browser.");
        }
    }
}

/// <summary>Command-line options for the viewer.</summary>
internal sealed record ViewerOptions(string DataDir, int Port, bool OpenBrowser, bool CheckForUpdate) {
    public static ViewerOptions Parse(string[] args) {
        // The environment variable replaces the default Documents path, and --data overrides both.
        string dataDir = Environment.GetEnvironmentVariable("CASUALTIESANALYZER_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CasualtiesAnalyzer");
        int port = 5317;
        bool openBrowser = true;
        bool checkForUpdate = true;

        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
            // A trailing "--data" with no value does not match this case and is ignored, as is any
            // unknown argument.
            case "--data" when i + 1 < args.Length: dataDir = args[++i]; break;
            // A non-numeric port is ignored and its value is not consumed, so the loop then reads
            // that value as an argument and drops it as unknown.
            case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out int p): port = p; i++; break;
            case "--no-browser": openBrowser = false; break;
            case "--no-update-check": checkForUpdate = false; break;
            }
        }
        // Environment variables are expanded and relative paths are resolved against the current
        // directory, so "%TEMP%\ca" becomes an absolute path.
        dataDir = Path.GetFullPath(Environment.ExpandEnvironmentVariables(dataDir));
        return new ViewerOptions(dataDir, port, openBrowser, checkForUpdate);
    }
}
