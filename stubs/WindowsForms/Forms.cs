/*
 * Stand-in for the parts of System.Windows.Forms the viewer uses, for machines without the
 * Windows desktop. The desktop is the terminal: the tray icon prints its text and menu, and a line
 * on standard input naming a menu item clicks it; a message box prints to standard error; a task
 * dialog prints its page and takes the chosen button from standard input (its number or text, an
 * empty line for the default button; at the end of input Cancel where allowed, else the default).
 * Application.Run blocks until ExitThread, and the end of input does not end it.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public enum MessageBoxButtons { OK, OKCancel, AbortRetryIgnore, YesNoCancel, YesNo, RetryCancel }

public enum MessageBoxIcon { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }

public enum DialogResult { None, OK, Cancel, Abort, Retry, Ignore, Yes, No }

public enum FormBorderStyle { None, FixedSingle, Fixed3D, FixedDialog, Sizable, FixedToolWindow, SizableToolWindow }

public enum FormStartPosition { Manual, CenterScreen, WindowsDefaultLocation, WindowsDefaultBounds, CenterParent }

public enum TaskDialogStartupLocation { CenterScreen, CenterOwner }

public interface IWin32Window
{
    nint Handle { get; }
}

public static class Application
{
    // The message loop's queue: a tray click waits here for the thread inside Run.
    static readonly BlockingCollection<Action> Messages = new();

    /// <summary>
    /// Always true in this stub, whatever the mode. In Windows Forms it returns false when the mode
    /// could not be set.
    /// </summary>
    public static bool SetHighDpiMode(HighDpiMode highDpiMode) => true;

    public static void EnableVisualStyles() { }

    public static void SetCompatibleTextRenderingDefault(bool defaultValue) { }

    public static void Run(ApplicationContext context)
    {
        while (!context.Exited)
            if (Messages.TryTake(out var message, 100)) message();
    }

    internal static void Post(Action message) => Messages.Add(message);
}

public class ApplicationContext
{
    internal volatile bool Exited;

    public void ExitThread() => ExitThreadCore();

    protected virtual void ExitThreadCore() => Exited = true;
}

public static class SystemInformation
{
    /// <summary>
    /// Fixed at 16 by 16 here. Windows Forms reports a size that follows the display's settings.
    /// </summary>
    public static Size SmallIconSize => new(16, 16);
}

public static class MessageBox
{
    /// <summary>
    /// Only prints the caption and text, and always returns OK whatever buttons are passed. Windows
    /// Forms shows a modal box and returns the button the user pressed.
    /// </summary>
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Console.Error.WriteLine($"[{caption}] {text}");
        return DialogResult.OK;
    }
}

public class ToolStripItem
{
    public string Text { get; set; } = "";
    public Font Font { get; set; } = new("Segoe UI");
    public event EventHandler? Click;

    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public sealed class ToolStripMenuItem : ToolStripItem
{
    /// <summary>
    /// The image is ignored here, whereas Windows Forms shows it beside the item's text.
    /// </summary>
    public ToolStripMenuItem(string text, Image? image, EventHandler onClick)
    {
        Text = text;
        Click += onClick;
    }
}

public sealed class ToolStripSeparator : ToolStripItem
{
}

public sealed class ContextMenuStrip
{
    public Collection<ToolStripItem> Items { get; } = new();
}

public sealed class NotifyIcon : IDisposable
{
    static readonly List<NotifyIcon> Shown = new();
    bool _visible;

    public Icon? Icon { get; set; }
    public string Text { get; set; } = "";
    public ContextMenuStrip? ContextMenuStrip { get; set; }
#pragma warning disable CS0067 // a terminal has nothing to double-click
    public event EventHandler? DoubleClick;
#pragma warning restore CS0067

    public bool Visible
    {
        get => _visible;
        set
        {
            if (value == _visible) return;
            _visible = value;
            lock (Shown)
            {
                if (!value)
                {
                    Shown.Remove(this);
                    return;
                }
                Shown.Add(this);
            }
            var items = ContextMenuStrip?.Items.Where(i => i is not ToolStripSeparator).Select(i => i.Text) ?? [];
            Console.WriteLine($"[tray] {Text}");
            Console.WriteLine("[tray] menu: " + string.Join(" | ", items));
            ConsoleInput.Start();
        }
    }

    // A line that is no dialog's answer clicks the menu item it names.
    internal static void Click(string line)
    {
        ToolStripItem? item;
        lock (Shown)
        {
            item = Shown.SelectMany(i => i.ContextMenuStrip?.Items ?? [])
                .FirstOrDefault(i => i is not ToolStripSeparator && string.Equals(i.Text, line, StringComparison.OrdinalIgnoreCase));
        }
        if (item is null)
        {
            Console.Error.WriteLine($"[tray] no menu item \"{line}\"");
            return;
        }
        Application.Post(item.PerformClick);
    }

    public void Dispose() => Visible = false;
}

public sealed class Form : IWin32Window, IDisposable
{
    /// <summary>
    /// Always 0 here, and Show does nothing. A Windows Forms form creates a real window with a
    /// nonzero handle.
    /// </summary>
    public nint Handle => 0;
    public bool TopMost { get; set; }
    public bool ShowInTaskbar { get; set; }
    public FormBorderStyle FormBorderStyle { get; set; }
    public FormStartPosition StartPosition { get; set; }
    public Point Location { get; set; }
    public Size Size { get; set; }

    public void Show() { }

    public void Dispose() { }
}

public sealed class TaskDialogIcon
{
    TaskDialogIcon(string name) => Name = name;

    internal string Name { get; }

    public static TaskDialogIcon Information { get; } = new("Information");
    public static TaskDialogIcon Warning { get; } = new("Warning");
    public static TaskDialogIcon Error { get; } = new("Error");
}

public sealed class TaskDialogButton
{
    public TaskDialogButton(string text) => Text = text;

    public string Text { get; }

    public static TaskDialogButton Cancel { get; } = new("Cancel");
}

public sealed class TaskDialogButtonCollection : Collection<TaskDialogButton>
{
}

public sealed class TaskDialogPage
{
    public string? Caption { get; set; }
    public string? Heading { get; set; }
    public string? Text { get; set; }
    public TaskDialogIcon? Icon { get; set; }
    public TaskDialogButtonCollection Buttons { get; set; } = new();
    public TaskDialogButton? DefaultButton { get; set; }
    public bool AllowCancel { get; set; }
}

public static class TaskDialog
{
    /// <summary>
    /// Both overloads drop the startup location, and the second also drops its owner. Windows Forms
    /// uses both to place the dialog.
    /// </summary>
    public static TaskDialogButton ShowDialog(TaskDialogPage page, TaskDialogStartupLocation startupLocation) =>
        Show(page);

    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation) =>
        Show(page);

    static TaskDialogButton Show(TaskDialogPage page)
    {
        var buttons = page.Buttons;
        var fallback = page.DefaultButton ?? buttons.FirstOrDefault() ?? TaskDialogButton.Cancel;
        Console.WriteLine($"[dialog] {page.Caption}: {page.Heading}");
        if (!string.IsNullOrEmpty(page.Text)) Console.WriteLine("[dialog] " + page.Text.Replace("\n", "\n[dialog] "));
        Console.WriteLine("[dialog] choose: " + string.Join("  ", buttons.Select((b, i) =>
            $"{i + 1}) {b.Text}{(b == fallback ? " (default)" : "")}")) + (page.AllowCancel ? "  or Cancel" : ""));
        while (true)
        {
            var answer = ConsoleInput.NextAnswer()?.Trim();
            if (answer is null) return page.AllowCancel ? TaskDialogButton.Cancel : fallback;
            if (answer.Length == 0) return fallback;
            if (int.TryParse(answer, out var n) && n >= 1 && n <= buttons.Count) return buttons[n - 1];
            var named = buttons.FirstOrDefault(b => string.Equals(b.Text, answer, StringComparison.OrdinalIgnoreCase));
            if (named is not null) return named;
            if (page.AllowCancel && string.Equals(answer, "Cancel", StringComparison.OrdinalIgnoreCase)) return TaskDialogButton.Cancel;
            Console.WriteLine($"[dialog] choose 1 to {buttons.Count}");
        }
    }
}

// Standard input, read on one background thread: a line goes to the dialog waiting for an
// answer, and any other line to the tray menu.
static class ConsoleInput
{
    static readonly object Gate = new();
    static bool _started;
    static bool _ended;
    static TaskCompletionSource<string?>? _answer;

    internal static void Start()
    {
        lock (Gate)
        {
            if (_started) return;
            _started = true;
        }
        new Thread(Read) { IsBackground = true, Name = "Console input" }.Start();
    }

    // The next line for a dialog; null once the input has ended.
    internal static string? NextAnswer()
    {
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            if (_ended) return null;
            _answer = answer;
        }
        Start();
        return answer.Task.Result;
    }

    static void Read()
    {
        while (true)
        {
            var line = Console.In.ReadLine();
            TaskCompletionSource<string?>? answer;
            lock (Gate)
            {
                _ended = line is null;
                answer = _answer;
                _answer = null;
            }
            if (answer is not null) answer.SetResult(line);
            else if (line is not null && line.Trim().Length > 0) NotifyIcon.Click(line.Trim());
            if (line is null) return;
        }
    }
}
