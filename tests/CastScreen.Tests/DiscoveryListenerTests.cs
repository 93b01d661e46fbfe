using System.Net;
using System.Net.Sockets;
using System.Text;
using CastScreen.Windows;
using Xunit;

namespace CastScreen.Tests;

public class DiscoveryListenerTests
{
    private static async Task<(List<DiscoveryListener.Device> Found, List<string> Logs)> Hear(string datagram)
    {
        var found = new List<DiscoveryListener.Device>();
        var logs = new List<string>();
        var heard = new TaskCompletionSource();
        using var listener = new DiscoveryListener();
        listener.DeviceFound += device => { found.Add(device); heard.TrySetResult(); };
        listener.Log += line => { logs.Add(line); heard.TrySetResult(); };
        listener.Start();
        using var udp = new UdpClient();
        await udp.SendAsync(Encoding.UTF8.GetBytes(datagram), new IPEndPoint(IPAddress.Loopback, DiscoveryListener.Port));
        await heard.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return (found, logs);
    }

    [Fact]
    public async Task AnnouncementRaisesDeviceFoundWithSenderAddress()
    {
        var (found, logs) = await Hear("""{"name":"客厅电视","panelW":3840,"panelH":2160}""");
        Assert.Empty(logs);
        Assert.Equal(new DiscoveryListener.Device("客厅电视", "127.0.0.1", 3840, 2160), Assert.Single(found));
    }

    [Fact]
    public async Task DatagramThatIsNotJsonIsSkippedAndLogged()
    {
        var (found, logs) = await Hear("hello");
        Assert.Empty(found);
        Assert.Single(logs);
    }
}
