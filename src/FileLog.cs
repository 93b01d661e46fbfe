using System.IO;
using System.Text;

namespace CastScreen.Windows;

/// <summary>One log file a day under LocalApplicationData/CastScreen/logs.</summary>
public static class FileLog
{
    private static readonly object Gate = new();
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CastScreen", "logs");

    public static void Write(string line)
    {
        var now = DateTime.Now;
        lock (Gate)
        {
            // A line that can't be written is dropped: callers log before touching the UI.
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"{now:yyyy-MM-dd}.log"), $"{now:yyyy-MM-dd HH:mm:ss.fff} {line}\n");
            }
            catch (Exception) { }
        }
    }

    /// <summary>Writes every day's log into path, oldest first, each under its file name.</summary>
    public static string ExportAll(string path)
    {
        var all = new StringBuilder();
        lock (Gate)
        {
            var files = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.log") : [];
            foreach (var file in files.Order(StringComparer.Ordinal))
                all.Append($"===== {Path.GetFileName(file)} =====\n").Append(File.ReadAllText(file));
        }
        File.WriteAllText(path, all.ToString());
        return path;
    }
}
