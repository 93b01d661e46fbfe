using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace CastScreen.Windows;

/// <summary>
/// Hears the receivers that announce themselves: UDP 8555, UTF-8 JSON {"name","panelW","panelH"}.
/// Events come from the listener's own thread.
/// </summary>
public sealed class DiscoveryListener : IDisposable
{
    public const int Port = 8555;

    public sealed record Device(string Name, string Address, int PanelW, int PanelH);

    private sealed record Announcement(string? Name, int PanelW, int PanelH);

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private UdpClient? _udp;
    private volatile bool _disposed;

    public event Action<Device>? DeviceFound;
    public event Action<string>? Log;

    public void Start()
    {
        try { _udp = new UdpClient(new IPEndPoint(IPAddress.Any, Port)); }
        catch (SocketException ex)
        {
            Log?.Invoke($"无法监听发现端口 {Port}：{ex.Message}");
            return;
        }
        new Thread(() => Listen(_udp)) { IsBackground = true, Name = "discovery" }.Start();
    }

    private void Listen(UdpClient udp)
    {
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] data;
            try { data = udp.Receive(ref from); }
            catch (Exception ex)
            {
                if (!_disposed) Log?.Invoke("发现接收端已停止：" + ex.Message);
                return;
            }
            Announcement? announcement = null;
            try { announcement = JsonSerializer.Deserialize<Announcement>(data, JsonOptions); }
            catch (JsonException) { }
            if (_disposed) return;
            if (announcement?.Name is not { } name)
            {
                Log?.Invoke($"忽略来自 {from.Address} 的无效广播");
                continue;
            }
            DeviceFound?.Invoke(new Device(name, from.Address.ToString(), announcement.PanelW, announcement.PanelH));
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _udp?.Dispose();
    }
}
