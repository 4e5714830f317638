using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CasualtiesAnalyzer.Viewer;

/// <summary>
/// The viewer's tray-icon presence: an icon with an Open / Website / Nexus / Quit menu.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    public const string WebsiteUrl = "https://viewer-site.example/CasualtiesAnalyzer/";
    public const string NexusUrl = "https://www.nexusmods.com/games/scavprototype/mods/105";

    readonly NotifyIcon _icon;
    readonly Icon _image;
    bool _removed;

    public TrayApp(string viewerUrl, Action<string> openUrl)
    {
        var menu = new ContextMenuStrip();
        var open = new ToolStripMenuItem("Open viewer", null, (_, _) => openUrl(viewerUrl));
        open.Font = new Font(open.Font, FontStyle.Bold);
        menu.Items.Add(open);
        menu.Items.Add(new ToolStripMenuItem("CasualtiesAnalyzer website", null, (_, _) => openUrl(WebsiteUrl)));
        menu.Items.Add(new ToolStripMenuItem("Nexus Mods page", null, (_, _) => openUrl(NexusUrl)));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Quit", null, (_, _) => ExitThread()));

        _image = LoadIcon();
        _icon = new NotifyIcon
        {
            Icon = _image,
            Text = $"CasualtiesAnalyzer Viewer {RunningViewer.Current}",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => openUrl(viewerUrl);
    }

    protected override void ExitThreadCore()
    {
        RemoveIcon();
        base.ExitThreadCore();
    }

    // Explorer keeps an icon it didn't remove as a ghost entry until something hovers over
    // it -- always Dispose() on the way out.
    void RemoveIcon()
    {
        if (_removed) return;
        _removed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _image.Dispose();
    }

    // Small-icon size only. A missing resource falls back to the stock application icon
    // rather than crashing the viewer over an icon.
    static Icon LoadIcon()
    {
        var assembly = typeof(TrayApp).Assembly;
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("viewer.ico", StringComparison.OrdinalIgnoreCase));
        using var stream = name is null ? null : assembly.GetManifestResourceStream(name);
        return stream is not null
            ? new Icon(stream, SystemInformation.SmallIconSize)
            : (Icon)SystemIcons.Application.Clone();
    }

    /// <summary>
    /// Runs the tray menu on its own STA thread, blocking until it's closed.
    /// </summary>
    public static void Run(string viewerUrl, Action<string> openUrl)
    {
        var thread = new Thread(() =>
        {
            Dialogs.InitWinForms();
            var app = new TrayApp(viewerUrl, openUrl);
            try { Application.Run(app); }
            finally { app.RemoveIcon(); }
        });
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }
}
