/*
 * Wires the launcher window's buttons to the core library and shows what each job reports in one
 * log box. Every long action goes through RunJob, which disables the Actions panel, turns any
 * exception into a log line and then re-enables the panel, so one failure never closes the window.
 * One LauncherConfig is loaded from launcher.json and shared by all handlers, and only the folder
 * picker writes it back. Client() guards each job that needs the client folder. RefreshHd builds a
 * new HdInstaller after every change so the HD status line matches what is on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GaldaZa.Launcher.Core;
using Microsoft.Win32;

namespace GaldaZa.Launcher;

/// <summary>The launcher's one window: the news strip, the client folder, the client patch, HD Graphics,
/// account signup, and a log of what each of them reports.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved against the launcher's own base directory, not the working directory, so a shortcut
    /// that starts in another folder still finds the same file.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
    private readonly HttpClient _http = new();
    /// <summary>
    /// A field initializer runs before the constructor body, so the config is ready when the
    /// constructor copies the client folder into the text box.
    /// </summary>
    private readonly LauncherConfig _cfg = LauncherConfig.Load(ConfigPath);

    public MainWindow()
    {
        InitializeComponent();
        // Replays lines that were collected before this window existed, so messages from start-up
        // appear at the top of the log.
        foreach (var line in App.StartupLog) AddLog(line);
        ClientDir.Text = _cfg.ClientDir;
        // The "0.#" format drops a zero decimal and rounds to one place: 12.0 shows as "About 12
        // GB" and 3.46 shows as "About 3.5 GB".
        HdSize.Text = $"About {_cfg.HdGraphics.ApproxDownloadGb:0.#} GB to download.";
        // This runs synchronously in the constructor. An empty folder doesn't throw here because
        // RefreshHd shows the exception's message as the status instead.
        RefreshHd();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var ticker = await NewsFeed.FetchTickerAsync(_http, _cfg.NewsUrl);
        News.Text = ticker ?? "";
        // A null ticker means the feed could not be read or had no items. The strip is then
        // collapsed rather than left as an empty band.
        News.Visibility = ticker == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AddLog(string line)
    {
        Log.AppendText(line + Environment.NewLine);
        // Keeps the newest line in view as jobs append to the log.
        Log.ScrollToEnd();
    }

    /// <summary>
    /// Throws instead of returning an empty path, so a job stops before touching the disk. Inside
    /// RunJob the message becomes an "Error:" log line; in RefreshHd it becomes the HD status text.
    /// </summary>
    private string Client() => string.IsNullOrWhiteSpace(ClientDir.Text)
        ? throw new InvalidOperationException("Choose your WoW 3.3.5a folder first.")
        : ClientDir.Text;

    /// <summary>
    /// A new installer on each call, so it always uses the folder currently in the box and the
    /// current HD settings from the config.
    /// </summary>
    private HdInstaller Hd() => new(_http, Client(), _cfg.HdGraphics) { LauncherVersion = App.CurrentVersion.ToString() };

    private void RefreshHd()
    {
        // Any exception becomes the status text, including Client()'s "choose your folder" message
        // and any error from Detect.
        try { HdStatus.Text = Hd().Detect().Message; }
        catch (Exception ex) { HdStatus.Text = ex.Message; }
    }

    /// <summary>Runs one action with the controls disabled. A failure is shown in the log and never ends the
    /// launcher.</summary>
    private async Task RunJob(Func<Task> action)
    {
        // The handlers are async void and could fire again while a job awaits. Disabling the whole
        // panel keeps a second job from starting until this one finishes.
        Actions.IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { AddLog("Error: " + ex.Message); }
        finally { Actions.IsEnabled = true; }
    }

    private async void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Choose your WoW 3.3.5a folder", FolderName = ClientDir.Text };
        // Cancelling or closing the dialog leaves both the box and the saved config unchanged.
        if (dialog.ShowDialog(this) != true) return;
        // The chained assignment updates the config object and the text box to the same folder.
        ClientDir.Text = _cfg.ClientDir = dialog.FolderName;
        // Wrapping the save in RunJob means a write error is logged instead of escaping an async
        // void handler. Task.Run keeps the file write off the UI thread.
        await RunJob(() => Task.Run(() => _cfg.Save(ConfigPath)));
        // Runs after RunJob returns, so the HD status reflects the new folder even when saving
        // failed.
        RefreshHd();
    }

    private async void OnUpdate(object sender, RoutedEventArgs e) => await RunJob(async () =>
    {
        var patcher = new Patcher(_http, Client());
        // Any download or parse error here ends the job before ApplyAsync changes anything.
        var manifest = await patcher.FetchManifestAsync(_cfg.ManifestUrl);
        // The manifest URL is passed again so that entries without their own url resolve under it,
        // as PatcherTests shows. A Progress created on the UI thread posts each line back to that
        // thread, so AddLog can touch the text box.
        var result = await patcher.ApplyAsync(manifest, _cfg.ManifestUrl, new Progress<string>(AddLog));
        AddLog(result.ToString());
    });

    private async void OnRevert(object sender, RoutedEventArgs e) => await RunJob(async () =>
    {
        var patcher = new Patcher(_http, Client());
        // Revert is synchronous and returns a file count. Task.Run keeps the file work off the UI
        // thread while the message waits for that count.
        AddLog($"Client changes reverted: {await Task.Run(patcher.Revert)} files put back.");
    });

    private async void OnHdInstall(object sender, RoutedEventArgs e)
    {
        await RunJob(async () =>
        {
            var hd = Hd();
            // Created on the UI thread, so every report runs on the UI thread even though the
            // install itself runs on the thread pool.
            var progress = new Progress<HdProgress>(p =>
            {
                // The cast avoids integer division, which would show 0 until the very end; 250
                // done of 1000 gives 0.25. A zero Total gives 0 instead of dividing by zero.
                HdBar.Value = p.Total > 0 ? (double)p.Done / p.Total : 0;
                // Divides bytes per second by 1024 twice, so 5242880 shows as "(5.0 MB/s)".
                // Without a speed, only the message is shown.
                HdProgressText.Text = p.BytesPerSecond > 0 ? $"{p.Message} ({p.BytesPerSecond / 1024 / 1024:0.0} MB/s)" : p.Message;
                if (p.FileTotal == 0) AddLog(p.Message); // the steps and retries; byte counts only show above the bar
            });
            // Task.Run moves the whole install off the UI thread, including any synchronous work
            // it does before its first await.
            await Task.Run(() => hd.InstallAsync(progress));
        });
        // Runs whether the install succeeded or failed, so the status shows a partly finished
        // state too.
        RefreshHd();
    }

    private async void OnHdRestore(object sender, RoutedEventArgs e)
    {
        await RunJob(async () =>
        {
            var hd = Hd();
            var progress = new Progress<HdProgress>(p => AddLog(p.Message));
            // Restore is synchronous. The result carries how many files were removed and whether
            // the original exe was put back.
            var r = await Task.Run(() => hd.Restore(progress));
            AddLog($"Standard graphics restored: {r.FilesRemoved} files removed"
                   + (r.ExeRestored ? ", original Wow.exe put back." : "."));
        });
        RefreshHd();
    }

    private void OnHdInfo(object sender, RoutedEventArgs e) => Open(_cfg.HdGraphics.InfoUrl);

    private void OnPatcherInfo(object sender, RoutedEventArgs e) => Open(_cfg.HdGraphics.PatcherInfoUrl);

    private void Open(string url)
    {
        // UseShellExecute is needed for the system to open a URL in the default browser. The
        // returned process, if any, is disposed at once because it isn't watched.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { AddLog("Error: " + ex.Message); }
    }

    private async void OnCreateAccount(object sender, RoutedEventArgs e) => await RunJob(async () =>
    {
        // Signup checks the form itself before any request, so bad input comes back as a message
        // and not as an exception.
        var r = await Signup.CreateAsync(_http, _cfg.SignupUrl, Username.Text, Password.Password, Confirm.Password, Code.Text);
        // Only replies from the service land here; exceptions from the request go to the log
        // through RunJob.
        AccountResult.Text = r.Message;
    });

    /// <summary>Once layout and rendering are done, renders the window's content to a PNG at <paramref name="file"/>.</summary>
    public async Task SaveScreenshotAsync(string file)
    {
        // Awaiting an empty action at ContextIdle priority waits until the dispatcher has finished
        // pending layout and render work, so ActualWidth and ActualHeight are final.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        var content = (FrameworkElement)Content;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Converts device-independent size to physical pixels. At 150% scaling, an 800-unit-wide
        // content becomes a 1200-pixel bitmap at 144 DPI. Ceiling keeps a fractional edge from
        // being cut off.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        // The using statement closes the file after the PNG is written, even if Save throws.
        using var fs = File.Create(file);
        png.Save(fs);
    }
}
