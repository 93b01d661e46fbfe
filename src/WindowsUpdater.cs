using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;

namespace CastScreen.Windows;

public sealed record WindowsUpdateInfo(string VersionName, string Notes, string Url);

/// <summary>Checks the release manifest and installs a newer build over this one.</summary>
public static class WindowsUpdater
{
    private static readonly HttpClient Http = new();

    public static string CurrentVersion { get; } = typeof(WindowsUpdater).Assembly.GetName().Version!.ToString(3);

    private static string ManifestUrl =>
        Environment.GetEnvironmentVariable("CASTSCREEN_UPDATE_URL") ?? "http://localhost:8600/latest.json";

    /// <summary>The manifest when its version is higher than this build's, else null.</summary>
    public static async Task<WindowsUpdateInfo?> CheckAsync()
    {
        var latest = await Http.GetFromJsonAsync<WindowsUpdateInfo>(ManifestUrl);
        return latest != null && Version.Parse(latest.VersionName) > Version.Parse(CurrentVersion) ? latest : null;
    }

    /// <summary>
    /// Downloads and extracts the zip, then starts a hidden script that waits for this process to
    /// exit, copies the files over the program folder and starts the program again.
    /// </summary>
    public static async Task DownloadAndPrepareInstallAsync(WindowsUpdateInfo update)
    {
        var work = Path.Combine(Path.GetTempPath(), "CastScreen-update-" + update.VersionName);
        if (Directory.Exists(work)) Directory.Delete(work, true);
        var files = Path.Combine(work, "files");
        var zip = Path.Combine(work, "update.zip");
        Directory.CreateDirectory(work);
        await File.WriteAllBytesAsync(zip, await Http.GetByteArrayAsync(update.Url));
        ZipFile.ExtractToDirectory(zip, files);
        var app = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var script = Path.Combine(work, "install.cmd");
        await File.WriteAllTextAsync(script,
            "@echo off\r\n" +
            $"powershell -NoProfile -Command \"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue\"\r\n" +
            $"xcopy \"{files}\\*\" \"{app}\" /e /i /y /q >nul\r\n" +
            $"start \"\" \"{Environment.ProcessPath}\"\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { CreateNoWindow = true, UseShellExecute = false });
    }
}
