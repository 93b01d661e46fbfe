using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using NAudio.Wave;

namespace CastScreen.Windows;

/// <summary>
/// Casts a screen rectangle and the system sound to a receiver over TCP. Each message is a type
/// byte ('V' JPEG frame, 'A' PCM16 48 kHz stereo), a big-endian payload length, the payload.
/// </summary>
public sealed class CastSession(string host, int port, int width, int height, int bitrate, bool audio,
    int origX, int origY, int origW, int origH, IntPtr windowHandle)
{
    private const int MaxFps = 30;
    private readonly object _sendLock = new();
    private TcpClient? _tcp;
    private WasapiLoopbackCapture? _capture;
    private int _ended;

    public event Action<string>? Log;
    public event Action<bool>? StateChanged;

    private bool Ended => Volatile.Read(ref _ended) == 1;

    public void Start() => new Thread(Run) { IsBackground = true, Name = "cast" }.Start();

    /// <summary>Ends without waiting for the cast thread and raises nothing more.</summary>
    public void Stop() => End(null);

    private void Run()
    {
        Log?.Invoke("正在连接…");
        try
        {
            var tcp = _tcp = new TcpClient();
            tcp.Connect(host, port);
            if (Ended) { tcp.Dispose(); return; }
        }
        catch (Exception ex)
        {
            End("连接失败：" + ex.Message);
            return;
        }
        Log?.Invoke("已连接");
        StateChanged?.Invoke(true);
        if (audio) StartAudio();
        try { SendVideo(); }
        catch (Exception ex) { End("投屏中断：" + ex.Message); }
    }

    private void StartAudio()
    {
        try
        {
            var capture = _capture = new WasapiLoopbackCapture();
            capture.DataAvailable += (_, e) =>
            {
                var pcm = Pcm16.To48kStereo(e.Buffer, e.BytesRecorded, capture.WaveFormat);
                // A dropped connection is noticed and reported by the video thread.
                try { if (pcm.Length > 0) Send('A', pcm); } catch (Exception) { }
            };
            capture.StartRecording();
        }
        catch (Exception ex) { Log?.Invoke("无法打开声音设备，只投画面：" + ex.Message); }
    }

    private void SendVideo()
    {
        while (!Ended)
        {
            if (windowHandle != IntPtr.Zero && !Native.IsWindow(windowHandle))
            {
                End("所选窗口已关闭，投屏结束");
                return;
            }
            var frame = Stopwatch.StartNew();
            var jpeg = CaptureJpeg();
            Send('V', jpeg);
            // At most MaxFps frames a second, and after each frame the time the bit rate needs to carry it.
            var wait = Math.Max(1.0 / MaxFps - frame.Elapsed.TotalSeconds, jpeg.Length * 8.0 / bitrate);
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
    }

    private byte[] CaptureJpeg()
    {
        var screen = Native.GetDC(IntPtr.Zero);
        var dc = Native.CreateCompatibleDC(screen);
        var bitmap = Native.CreateCompatibleBitmap(screen, origW, origH);
        try
        {
            var previous = Native.SelectObject(dc, bitmap);
            Native.BitBlt(dc, 0, 0, origW, origH, screen, origX, origY, Native.SrcCopy | Native.CaptureBlt);
            Native.SelectObject(dc, previous);
            var scale = Math.Min(1.0, Math.Min((double)width / origW, (double)height / origH));
            var size = BitmapSizeOptions.FromWidthAndHeight(Math.Max(1, (int)(origW * scale)), Math.Max(1, (int)(origH * scale)));
            var encoder = new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, size)));
            using var jpeg = new MemoryStream();
            encoder.Save(jpeg);
            return jpeg.ToArray();
        }
        finally
        {
            Native.DeleteObject(bitmap);
            Native.DeleteDC(dc);
            Native.ReleaseDC(IntPtr.Zero, screen);
        }
    }

    private void Send(char type, byte[] payload)
    {
        var header = new byte[5];
        header[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        // The video thread and the audio callback share the socket: one message at a time.
        lock (_sendLock)
        {
            var stream = _tcp!.GetStream();
            stream.Write(header);
            stream.Write(payload);
        }
    }

    /// <summary>Ends once; a null reason is the user's stop, which logs and raises nothing.</summary>
    private void End(string? reason)
    {
        if (Interlocked.Exchange(ref _ended, 1) == 1) return;
        if (reason != null) Log?.Invoke(reason);
        // The socket closes first so a send blocked under the lock fails before the capture is
        // disposed, which waits for its own thread.
        _tcp?.Dispose();
        _capture?.Dispose();
        if (reason != null) StateChanged?.Invoke(false);
    }
}
