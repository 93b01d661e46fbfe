using System.Net;
using System.Net.Sockets;
using System.Text;
using CastScreen.Windows;
using Xunit;

namespace CastScreen.Tests;

public class WindowsUpdaterTests
{
    // Serves one answer on a free 127.0.0.1 port and checks for updates against it.
    private static async Task<WindowsUpdateInfo?> CheckAgainst(int status, string body)
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var served = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });
        Environment.SetEnvironmentVariable("CASTSCREEN_UPDATE_URL", $"http://127.0.0.1:{port}/latest.json");
        try { return await WindowsUpdater.CheckAsync(); }
        finally { await served; }
    }

    [Fact]
    public async Task HigherVersionComesBackWithNotesAndUrl()
    {
        var update = await CheckAgainst(200, """{"versionName":"1.1.0","notes":"修复","url":"http://127.0.0.1/CastScreen-1.1.0.zip"}""");
        Assert.Equal(new WindowsUpdateInfo("1.1.0", "修复", "http://127.0.0.1/CastScreen-1.1.0.zip"), update);
    }

    [Fact]
    public async Task SameVersionIsNoUpdateAndServerErrorThrows()
    {
        Assert.Null(await CheckAgainst(200, """{"versionName":"1.0.0","notes":"","url":""}"""));
        await Assert.ThrowsAsync<HttpRequestException>(() => CheckAgainst(500, ""));
    }
}
