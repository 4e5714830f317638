using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CasualtiesAnalyzer.Viewer;

internal static class Dialogs
{
	public const string Caption = "CasualtiesAnalyzer Viewer";

	static readonly object InitLock = new();
	static bool _initialized;

	/// <summary>
	/// One-time WinForms setup. Every dialog thread and the tray thread call this before
	/// showing anything; only the first call does the work.
	/// </summary>
	public static void InitWinForms()
	{
		lock (InitLock)
		{
			if (_initialized) return;
			_initialized = true;

			Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
		}
	}

	public static void ShowError(string message) =>
		RunSta(() => MessageBox.Show(message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning));

	public static ReplaceChoice AskReplace(string? runningVersion, string thisVersion) => RunSta(() =>
	{
		var replace = new TaskDialogButton($"Start {thisVersion}");
		var keep = new TaskDialogButton("Use the old version");
		var running = runningVersion is null ? "an older version" : $"version {runningVersion}";
		var page = new TaskDialogPage
		{
			Caption = Caption,
			Heading = "An older version of the viewer is running",
			Text = $"The running viewer is {running}. This is version {thisVersion}.\n\n" +
				   "If you choose to start this one the old version will be closed.",
			Icon = TaskDialogIcon.Information,
			Buttons = { replace, keep },
			DefaultButton = replace,
			AllowCancel = true,
		};

		var choice = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
		return choice == replace ? ReplaceChoice.Replace : choice == keep ? ReplaceChoice.Keep : ReplaceChoice.Cancel;
	});

	public static UpdateChoice AskUpdate(string latestVersion, string thisVersion) => RunSta(() =>
	{
		var download = new TaskDialogButton($"Download {latestVersion}");
		var keep = new TaskDialogButton($"Keep using {thisVersion}");
		var page = new TaskDialogPage
		{
			Caption = Caption,
			Heading = "A new version of CasualtiesAnalyzer is available",
			Text = $"Version {latestVersion} is available. You have version {thisVersion}.",
			Icon = TaskDialogIcon.Information,
			Buttons = { download, keep },
			DefaultButton = download,
			AllowCancel = true,
		};

		// A hidden, topmost owner Form keeps the dialog in front of the other windows.
		using var owner = new Form
		{
			TopMost = true,
			ShowInTaskbar = false,
			FormBorderStyle = FormBorderStyle.None,
			StartPosition = FormStartPosition.Manual,
			Location = new Point(-32000, -32000),
			Size = new Size(1, 1),
		};
		owner.Show();

		return TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterScreen) == download ? UpdateChoice.Download : UpdateChoice.Keep;
	});

	// TaskDialog.ShowDialog has to run on an STA thread that pumps messages, so each dialog
	// gets its own short-lived STA thread and blocks until it's answered.
	static T RunSta<T>(Func<T> show)
	{
		var result = default(T)!;
		var thread = new Thread(() =>
		{
			InitWinForms();
			result = show();
		});
		thread.TrySetApartmentState(ApartmentState.STA);
		thread.Start();
		thread.Join();
		return result;
	}

	public enum ReplaceChoice { Replace, Keep, Cancel }

	public enum UpdateChoice { Download, Keep }
}
