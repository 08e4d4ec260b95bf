/*
 * Tests the installer view model against a local HttpListener that either serves a small zip built
 * in memory or answers 404. Each test awaits the Install command directly. It then checks the
 * panel flags, the messages, the extracted files and how many requests reached the server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelteDex.Tests;

// One class, so the tests that point HOME elsewhere never run beside each other.
public class InstallerViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets a fresh folder, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("seltedex-").FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task InstallDownloadsExtractsAndCreatesTheDesktopShortcut()
    {
        var desktop = Directory.CreateDirectory(Path.Combine(_temp, "home", "Desktop")).FullName;
        var home = Environment.GetEnvironmentVariable("HOME");
        // Points HOME at a folder that holds Desktop, so the desktop shortcut is written inside
        // the temp folder; the finally block restores it.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_temp, "home"));
        try
        {
            using var server = new ArchiveServer(Archive());
            var target = Path.Combine(_temp, "Devaron");
            // A half-done earlier install is overwritten.
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "Devaron.exe"), "old");
            var vm = new InstallerViewModel { DownloadUrl = server.Url, InstallPath = target };

            await vm.InstallCommand.ExecuteAsync(null);

            // ErrorMessage is checked first, so a failed install shows its message instead of only
            // a false IsDone.
            Assert.Equal("", vm.ErrorMessage);
            Assert.True(vm.IsDone);
            Assert.False(vm.IsBusy || vm.IsError || vm.IsForm);
            Assert.Equal(100, vm.Progress);
            Assert.Equal("run", File.ReadAllText(Path.Combine(target, "Devaron.exe")));
            Assert.Equal("read me", File.ReadAllText(Path.Combine(target, "docs", "readme.txt")));
            var shortcut = File.ReadAllText(Path.Combine(desktop, "Devaron.url"));
            Assert.StartsWith("[InternetShortcut]", shortcut);
            // Matches the file: URI that WriteShortcuts builds from the exe's path.
            Assert.Contains("URL=" + new Uri(Path.Combine(target, "Devaron.exe")).AbsoluteUri, shortcut);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public async Task BlankLocationFailsWithoutDownloadingAndResetKeepsTheInputs()
    {
        using var server = new ArchiveServer(Archive());
        // Whitespace counts as blank, and the start menu choice is turned off so the test can see
        // that Reset keeps it.
        var vm = new InstallerViewModel { DownloadUrl = server.Url, InstallPath = "  ", CreateStartMenuShortcut = false };

        await vm.InstallCommand.ExecuteAsync(null);

        Assert.True(vm.IsError);
        Assert.False(vm.IsForm || vm.IsBusy || vm.IsDone);
        Assert.Equal(Localizer.ChooseLocation, vm.ErrorMessage);
        // Zero requests means the path check ran before any download.
        Assert.Equal(0, server.Requests);

        vm.ResetCommand.Execute(null);

        Assert.True(vm.IsForm);
        Assert.False(vm.IsError || vm.IsBusy || vm.IsDone);
        Assert.Equal("", vm.ErrorMessage);
        Assert.Equal("  ", vm.InstallPath);
        Assert.True(vm.CreateDesktopShortcut);
        Assert.False(vm.CreateStartMenuShortcut);
    }

    [Fact]
    public async Task FailedDownloadShowsTheStatus()
    {
        // With a null archive, the server answers 404 to every request.
        using var server = new ArchiveServer(null);
        var target = Path.Combine(_temp, "Devaron");
        var vm = new InstallerViewModel { DownloadUrl = server.Url, InstallPath = target };

        await vm.InstallCommand.ExecuteAsync(null);

        Assert.True(vm.IsError);
        Assert.False(vm.IsBusy || vm.IsDone);
        // The exception from EnsureSuccessStatusCode carries the status code in its message, and
        // that message becomes ErrorMessage.
        Assert.Contains("404", vm.ErrorMessage);
        Assert.Equal(1, server.Requests);
        // The failure came before extraction, so the install folder was never created.
        Assert.False(Directory.Exists(target));
    }

    private static byte[] Archive()
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written into the
        // stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            Write(zip, "Devaron.exe", "run");
            // An entry name ending in a slash has an empty Name, so Extract treats it as a folder.
            zip.CreateEntry("docs/");
            Write(zip, "docs/readme.txt", "read me");
        }
        return stream.ToArray();
    }

    private static void Write(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    /// <summary>Serves the archive on 127.0.0.1 at a free port, or answers 404 where there is none.</summary>
    private sealed class ArchiveServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private int _requests;

        public ArchiveServer(byte[]? archive)
        {
            // Binding to port 0 lets the OS pick a free port, which the HttpListener then takes.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/Devaron.zip";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _ = Task.Run(() => Serve(archive));
        }

        public string Url { get; }

        /// <summary>
        /// Volatile.Read sees the count that Interlocked.Increment updates on the serving thread.
        /// </summary>
        public int Requests => Volatile.Read(ref _requests);

        private async Task Serve(byte[]? archive)
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref _requests);
                if (archive is null)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    // Content-Length lets the client know the full size, so progress shows as a
                    // percentage.
                    context.Response.ContentLength64 = archive.Length;
                    await context.Response.OutputStream.WriteAsync(archive);
                }
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
