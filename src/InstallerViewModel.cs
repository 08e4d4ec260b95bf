/*
 * Drives an Avalonia installer window. Install downloads a zip from DownloadUrl into a temporary
 * file, extracts it into InstallPath on a worker thread, then writes .url shortcuts and shows the
 * done panel. Each ShowPanel call sets all four panel flags, with exactly one of them true.
 * Download and extraction both report into Progress, Percent, ProgressDetail and SpeedEta. Any
 * exception becomes ErrorMessage and shows the error panel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SelteDex;

/// <summary>The installer's state and its jobs: download the Devaron archive, extract it, create the shortcuts.</summary>
public partial class InstallerViewModel : ObservableObject
{
    private static readonly HttpClient Http = new();

    /// <summary>Where the archive comes from: the DEVARON_DOWNLOAD_URL environment variable, else the public address.</summary>
    public string DownloadUrl { get; set; } =
        Environment.GetEnvironmentVariable("DEVARON_DOWNLOAD_URL") ?? "https://installer.example/Devaron.zip";

    // Which panel shows; exactly one is true.
    [ObservableProperty] private bool _isForm = true;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isError;

    [ObservableProperty] private string _installPath = "";
    [ObservableProperty] private bool _createDesktopShortcut = true;
    [ObservableProperty] private bool _createStartMenuShortcut = true;

    [ObservableProperty] private string _statusTitle = "";
    [ObservableProperty] private string _progressDetail = "";
    [ObservableProperty] private string _percent = "";
    [ObservableProperty] private string _speedEta = "";
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private double _progress;

    [RelayCommand]
    private async Task InstallAsync()
    {
        // A blank or whitespace path fails before any temp file or request exists, so there is
        // nothing to clean up.
        if (string.IsNullOrWhiteSpace(InstallPath))
        {
            Fail(Localizer.ChooseLocation);
            return;
        }

        // GetTempFileName creates an empty file, so the finally block always has a file to delete,
        // whether or not the download ran.
        var archive = Path.GetTempFileName();
        try
        {
            ShowPanel(busy: true);
            StatusTitle = Localizer.Downloading;
            await DownloadAsync(archive);

            StatusTitle = Localizer.Extracting;
            // Progress<T> captures the synchronization context current when it is built, so
            // reports raised on the worker thread update the properties there.
            var progress = new Progress<(int Done, int Total)>(p => ReportFiles(p.Done, p.Total));
            // Copied into a local so the worker uses the path as it was when extraction began.
            var target = InstallPath;
            await Task.Run(() => Extract(archive, target, progress));

            StatusTitle = Localizer.Finalizing;
            WriteShortcuts();
            // Set to 100 here because a zip with no entries never reports at all.
            Progress = 100;
            ShowPanel(done: true);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
        finally
        {
            File.Delete(archive);
        }
    }

    [RelayCommand]
    private void Reset()
    {
        // Only the status texts are cleared, so InstallPath and the shortcut choices stay for
        // another attempt.
        StatusTitle = ProgressDetail = Percent = SpeedEta = ErrorMessage = "";
        Progress = 0;
        ShowPanel(form: true);
    }

    [RelayCommand]
    private void Open()
    {
        try
        {
            // On success the app shuts down; if the start throws, the error panel shows.
            Process.Start(new ProcessStartInfo(Path.Combine(InstallPath, "Devaron.exe"))
            {
                UseShellExecute = true,
                WorkingDirectory = InstallPath,
            });
            Close();
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
        }
    }

    [RelayCommand]
    private void Close()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    private async Task DownloadAsync(string target)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk in 80
        // KB chunks with a report after each one.
        using var response = await Http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length becomes 0, which ReportBytes treats as an unknown size.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var body = await response.Content.ReadAsStreamAsync();
        await using var file = File.Create(target);
        var buffer = new byte[81920];
        var clock = Stopwatch.StartNew();
        long done = 0;
        int read;
        while ((read = await body.ReadAsync(buffer)) > 0)
        {
            await file.WriteAsync(buffer.AsMemory(0, read));
            done += read;
            ReportBytes(done, total, clock.Elapsed.TotalSeconds);
        }
    }

    // Runs off the UI thread; reports (entries done, entries in all) after each entry.
    private static void Extract(string archive, string target, IProgress<(int Done, int Total)> progress)
    {
        using var zip = ZipFile.OpenRead(archive);
        Directory.CreateDirectory(target);
        var entries = zip.Entries;
        for (var i = 0; i < entries.Count; i++)
        {
            var path = Path.Combine(target, entries[i].FullName);
            // An entry without a name is a folder.
            if (entries[i].Name.Length == 0)
            {
                Directory.CreateDirectory(path);
            }
            else
            {
                // Creates parent folders for files whose folder has no entry of its own in the
                // archive.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entries[i].ExtractToFile(path, overwrite: true);
            }
            // Reports i + 1, so the last entry of a three-entry archive reports 3 / 3.
            progress.Report((i + 1, entries.Count));
        }
    }

    private void WriteShortcuts()
    {
        var url = new Uri(Path.GetFullPath(Path.Combine(InstallPath, "Devaron.exe"))).AbsoluteUri;
        var shortcuts = new[]
        {
            (CreateDesktopShortcut, Environment.SpecialFolder.DesktopDirectory),
            (CreateStartMenuShortcut, Environment.SpecialFolder.Programs),
        };
        foreach (var (wanted, special) in shortcuts)
        {
            // Empty where the system has no such folder.
            var folder = Environment.GetFolderPath(special);
            if (wanted && folder.Length > 0)
                File.WriteAllText(Path.Combine(folder, "Devaron.url"), $"[InternetShortcut]\r\nURL={url}\r\n");
        }
    }

    // A total of 0 is a length the server didn't give: then only what has come and the speed show.
    private void ReportBytes(long done, long total, double seconds)
    {
        // Bytes per second, with a 1 ms floor so that a near-zero elapsed time cannot blow up the
        // division.
        var speed = done / Math.Max(seconds, 0.001);
        if (total <= 0)
        {
            ProgressDetail = Megabytes(done);
            SpeedEta = $"{Megabytes(speed)}/s";
            return;
        }
        Progress = done * 100.0 / total;
        Percent = $"{Progress:0}%";
        ProgressDetail = $"{Megabytes(done)} / {Megabytes(total)}";
        // Bytes still to come divided by the average speed: for example, 30 MB left at 2 MB/s
        // gives 15 s, shown as 0:15.
        var left = TimeSpan.FromSeconds((total - done) / speed);
        SpeedEta = $"{Megabytes(speed)}/s · {(int)left.TotalMinutes}:{left.Seconds:00}";
    }

    private void ReportFiles(int done, int total)
    {
        Progress = done * 100.0 / total;
        Percent = $"{Progress:0}%";
        ProgressDetail = $"{done} / {total} {Localizer.Files}";
        SpeedEta = $"{total - done} {Localizer.Files} {Localizer.Remaining}";
    }

    /// <summary>
    /// Divides by 1,048,576 and keeps one decimal, so 5,242,880 bytes shows as 5.0 MB.
    /// </summary>
    private static string Megabytes(double bytes) => $"{bytes / (1024 * 1024):0.0} MB";

    private void Fail(string message)
    {
        ErrorMessage = message;
        ShowPanel(error: true);
    }

    private void ShowPanel(bool form = false, bool busy = false, bool done = false, bool error = false)
    {
        IsForm = form;
        IsBusy = busy;
        IsDone = done;
        IsError = error;
    }
}
