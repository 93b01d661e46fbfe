using CastScreen.Windows;
using Xunit;

namespace CastScreen.Tests;

public class FileLogTests
{
    [Fact]
    public void WrittenLineIsInTheExport()
    {
        var line = "测试日志 " + Guid.NewGuid();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        FileLog.Write(line);
        try { Assert.Contains(line, File.ReadAllText(FileLog.ExportAll(path))); }
        finally { File.Delete(path); }
    }
}
