using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace CasualtiesAnalyzer.Viewer;

/// <summary>
/// Decides what to do when the viewer's port is already taken: quietly use the instance
/// that's there, offer to replace it, or stop because it isn't a viewer at all.
/// </summary>
internal static class RunningViewer
{
    /// <summary>App name advertised by /api/version. Anything else is left alone.</summary>
    public const string AppName = "CasualtiesAnalyzer";

    public static Version Current { get; } =
        typeof(RunningViewer).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    internal static string? StringValue(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// The port is taken. What should we do, given who's holding it? A viewer that is the
    /// same version or newer is used as it is; a viewer that is older, or a version too old
    /// to say what it is, is offered up for replacement; anything that isn't a viewer at all
    /// is simply reported.
    /// </summary>
    internal static StartChoice Decide(PortOwner owner, Version current) => owner.Kind switch
    {
        Kind.Viewer when owner.Version >= current => StartChoice.OpenRunning,
        // A viewer too old to have a version endpoint is still a viewer nobody should
        // have to go and close by hand.
        Kind.Viewer or Kind.OldViewer => StartChoice.OfferReplace,
        _ => StartChoice.PortInUse,
    };

    /// <summary>
    /// The whole second-launch decision, made the moment the port turns out to be taken.
    /// <paramref name="open"/> is how an already-running viewer is brought forward, and
    /// <paramref name="openBrowser"/> is whether that's wanted at all.
    /// Returns true only when the port has been freed and the caller should carry on
    /// starting its own copy.
    /// </summary>
    public static async Task<bool> HandleTakenPort(int port, string url, bool openBrowser, Action<string> open)
    {
        var owner = await Probe(port, TimeSpan.FromSeconds(5));

        switch (Decide(owner, Current))
        {
            case StartChoice.OpenRunning:
                if (openBrowser) open(url);
                return false;

            case StartChoice.PortInUse:
                Dialogs.ShowError(
                    $"Another program is using port {port}, you'll need to close it and try opening the viewer again.");
                return false;

            default:
                // an older viewer, or one too old for /api/version to name its version
                switch (Dialogs.AskReplace(owner.Version?.ToString(), Current.ToString()))
                {
                    case Dialogs.ReplaceChoice.Keep:
                        if (openBrowser) open(url);
                        return false;
                    case Dialogs.ReplaceChoice.Cancel:
                        return false;
                    default:
                        if (!Stop(port, TimeSpan.FromSeconds(8)))
                        {
                            Dialogs.ShowError(
                                "The old version couldn't be closed. Right click the CasualtiesAnalyzer icon in the system tray and click Quit.");
                            return false;
                        }
                        return true;
                }
        }
    }

    /// <param name="Version">
    /// null for any kind other than <see cref="Kind.Viewer"/>. <see cref="Kind.OldViewer"/>
    /// is a viewer too old to have the version endpoint.
    /// </param>
    internal readonly record struct PortOwner(Kind Kind, Version? Version = null);

    internal enum Kind { Viewer, OldViewer, Other }

    internal enum StartChoice { OpenRunning, OfferReplace, PortInUse }

    /// <summary>
    /// Asks the instance holding <paramref name="port"/> whether it is an instance of us,
    /// and which version. A timeout or a refused connection both read as "not a viewer".
    /// </summary>
    internal static async Task<PortOwner> Probe(int port, TimeSpan timeout)
    {
        // No system proxy has any business routing probes to this local server.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false })
        {
            Timeout = timeout,
            BaseAddress = new Uri($"http://127.0.0.1:{port}/"),
        };
        try
        {
            using var response = await http.GetAsync("api/version");
            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                var nodes = JsonNode.Parse(body) as JsonObject;
                if (StringValue(nodes?["app"]) == AppName
                    && Version.TryParse(StringValue(nodes?["version"]), out var version))
                    return new PortOwner(Kind.Viewer, version);
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A viewer too old for /api/version still carries this <title> on '/'.
                var page = await http.GetStringAsync("");
                if (page.Contains("<title>CasualtiesAnalyzer</title>", StringComparison.Ordinal))
                    return new PortOwner(Kind.OldViewer);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }

        return new PortOwner(Kind.Other);
    }

    /// <summary>Is <paramref name="port"/> free right now? Anything that can't be bound on
    /// loopback reads as taken.</summary>
    public static bool PortIsFree(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    // --- stopping the older copy

    /// <summary>
    /// Stops whichever process is listening on <paramref name="port"/>: WM_QUIT to every
    /// thread of it, falling back to a plain kill if no thread took the message or the
    /// process doesn't exit in time, then waiting for the port to actually come free.
    ///
    /// True once the port is free, including when there was nothing to close. False when
    /// this process is itself the listener, or the port is still held afterwards.
    /// </summary>
    internal static bool Stop(int port, TimeSpan quitTimeout)
    {
        var pid = ListenerProcessId(port);
        if (pid == Environment.ProcessId) return false;
        if (pid is null) return WaitForFreePort(port, TimeSpan.FromSeconds(1));

        try
        {
            using var process = Process.GetProcessById(pid.Value);
            var delivered = false;
            foreach (ProcessThread thread in process.Threads)
                delivered |= PostThreadMessage((uint)thread.Id, WM_QUIT, 0, 0);
            if (!delivered || !process.WaitForExit(quitTimeout))
            {
                process.Kill();
                process.WaitForExit(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception e) when (e is ArgumentException or Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // Most likely already gone between finding the PID and opening it.
            return WaitForFreePort(port, TimeSpan.FromSeconds(1));
        }

        return WaitForFreePort(port, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Waits for <paramref name="port"/> to actually come free -- an exited process can
    /// still hold its socket for a moment, and opening the browser in that window would
    /// just race the old listener over who answers. True once free, false once
    /// <paramref name="timeout"/> passes with the port still held.
    /// </summary>
    static bool WaitForFreePort(int port, TimeSpan timeout)
    {
        var waited = Stopwatch.StartNew();
        while (!PortIsFree(port))
        {
            if (waited.Elapsed > timeout) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    const uint ERROR_INSUFFICIENT_BUFFER = 122;
    const int AF_INET = 2;
    const int TCP_TABLE_OWNER_PID_LISTENER = 3;
    const uint WM_QUIT = 0x0012;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int ipVersion, int tableClass, uint reserved);

    /// <summary>
    /// The PID of the process listening on the given IPv4 TCP port, via
    /// GetExtendedTcpTable; null when none is found.
    /// </summary>
    internal static int? ListenerProcessId(int port)
    {
        var size = 0;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var buffer = size > 0 ? Marshal.AllocHGlobal(size) : nint.Zero;
            try
            {
                var result = GetExtendedTcpTable(buffer, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_LISTENER, 0);
                if (result == ERROR_INSUFFICIENT_BUFFER || buffer == nint.Zero) continue;
                if (result != 0) return null;

                var count = Marshal.ReadInt32(buffer);
                // MIB_TCPROW_OWNER_PID is 24 bytes: state, localAddr,
                // localPort, remoteAddr, remotePort, owningPid, all 4-byte
                for (var i = 0; i < count; i++)
                {
                    var row = buffer + 4 + i * 24;
                    var localPort = Marshal.ReadInt32(row, 8);
                    var boundPort = ((localPort & 0xff) << 8) | ((localPort >> 8) & 0xff);
                    if (boundPort == port)
                        return Marshal.ReadInt32(row, 20);
                }
                return null;
            }
            finally
            {
                if (buffer != nint.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
        return null;
    }
}
