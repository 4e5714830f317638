/*
 * Runs the project's programs as processes, as their users start them, with standard input open
 * and everything they print collected, plus the temporary folders and ports the tests hand them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CasualtiesAnalyzer.Tests;

/// <summary>
/// Owns one started process. Every line the process writes to standard output or error is appended
/// to a buffer under that buffer's lock. Disposing kills the process if it still runs, so a test
/// that fails midway leaves no program behind.
/// </summary>
sealed class Launched : IDisposable
{
    /// <summary>The checkout's root, found from this test assembly's bin folder.</summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>The build configuration these tests were built in, the same for every project.</summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;

    /// <summary>
    /// For example, Output("example/GameHost", "GameHost") gives
    /// Root/example/GameHost/bin/&lt;Configuration&gt;/net10.0/GameHost.dll. The program must
    /// therefore have been built in the same configuration as the tests.
    /// </summary>
    public static string Output(string project, string assembly) =>
        Path.Combine(Root, project, "bin", Configuration, "net10.0", assembly + ".dll");

    readonly Process _process;
    readonly StringBuilder _out = new();
    readonly StringBuilder _err = new();

    Launched(Process process)
    {
        _process = process;
        // The handlers are attached before reading begins, so no line is lost. When a stream ends
        // its handler gets null, which AppendLine adds as an empty line.
        process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_err) _err.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public static Launched Start(string dll, IEnumerable<string> args, IDictionary<string, string>? env = null)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The dll goes first so the dotnet host runs it and passes the remaining arguments on to
        // it. ArgumentList quotes each argument itself.
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        // These entries are set on top of the inherited environment, replacing any variable of the
        // same name.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) info.Environment[k] = v;
        return new Launched(Process.Start(info)!);
    }

    public string Out { get { lock (_out) return _out.ToString(); } }
    public string Err { get { lock (_err) return _err.ToString(); } }
    public bool HasExited => _process.HasExited;

    public void Send(params string[] lines)
    {
        foreach (var line in lines) _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public void CloseInput() => _process.StandardInput.Close();

    /// <summary>Waits until the condition holds; false when it still does not after the timeout.</summary>
    public static bool Until(Func<bool> condition, double seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 50 ms. Once the time is up, the condition has had one last check before
            // false is returned.
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public int WaitForExit(double seconds = 60)
    {
        if (!_process.WaitForExit(TimeSpan.FromSeconds(seconds)))
            throw new TimeoutException("The program did not end.\n" + Out + Err);
        // The timed wait can return before the asynchronous handlers have received the last lines.
        // This untimed call waits for them, so Out is complete afterwards.
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick an unused port. That port is read back and released for the
        // caller to listen on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDir()
    {
        // Each call makes a new folder under the system temporary folder, named by a 32-digit GUID
        // without dashes. Nothing here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "casualtiesanalyzer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>A published version file, served on this machine.</summary>
sealed class VersionFile : IDisposable
{
    /// <summary>
    /// Answers every request under its prefix, whatever the path, with the version followed by a
    /// newline.
    /// </summary>
    readonly HttpListener _server = new();
    int _served;

    public VersionFile(string version)
    {
        var port = Launched.FreePort();
        Url = $"http://127.0.0.1:{port}/version.txt";
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        Task.Run(() =>
        {
            while (_server.IsListening)
            {
                var context = _server.GetContext();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(version + "\n"));
                context.Response.Close();
                // Counted only after the response is closed, so Served tells how many answers were
                // sent in full.
                Interlocked.Increment(ref _served);
            }
        });
    }

    public string Url { get; }
    public int Served => _served;

    public void Dispose() => _server.Close();
}

