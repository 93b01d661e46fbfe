// Stand-in for the TV receiver: announces itself, takes casts, counts what arrives and keeps the newest frame.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

var name = args.Length > 0 ? args[0] : "测试接收端";
var port = args.Length > 1 ? int.Parse(args[1]) : 8555;
var announceTo = args.Length > 2 ? args[2] : "127.0.0.1";
long frames = 0, soundBytes = 0;

var announcement = JsonSerializer.SerializeToUtf8Bytes(new { name, panelW = 1920, panelH = 1080 });
_ = Task.Run(async () =>
{
    using var udp = new UdpClient();
    var target = new IPEndPoint(IPAddress.Parse(announceTo), 8555);
    while (true)
    {
        await udp.SendAsync(announcement, target);
        await Task.Delay(2000);
    }
});
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(1000);
        // PCM16 48000 Hz stereo is 192000 bytes a second.
        Console.WriteLine($"画面 {Interlocked.Read(ref frames)} 帧，声音 {Interlocked.Read(ref soundBytes) / 192000.0:F1} 秒");
    }
});

var listener = new TcpListener(IPAddress.Any, port);
listener.Start();
Console.WriteLine($"{name} 在 TCP {port} 等待投屏，向 {announceTo}:8555 广播");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Receive(client));
}

async Task Receive(TcpClient client)
{
    using var connection = client;
    var stream = client.GetStream();
    var header = new byte[5];
    try
    {
        while (true)
        {
            await stream.ReadExactlyAsync(header);
            var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
            await stream.ReadExactlyAsync(payload);
            if (header[0] == 'V')
            {
                Interlocked.Increment(ref frames);
                await File.WriteAllBytesAsync("last-frame.jpg", payload);
            }
            else if (header[0] == 'A') Interlocked.Add(ref soundBytes, payload.Length);
        }
    }
    catch (Exception ex) when (ex is EndOfStreamException or IOException) { Console.WriteLine("投屏端已断开"); }
}
