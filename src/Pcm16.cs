/*
 * Converts one captured buffer at a time into interleaved little-endian 16-bit stereo. First it
 * decodes the frames into a float stereo array. Then it resamples by linear interpolation between
 * neighbouring frames and packs each sample into two bytes. Nothing is kept between calls.
 */
using NAudio.Wave;

namespace CastScreen.Windows;

/// <summary>
/// WASAPI loopback 抓到的音频是设备混合格式（常见 48kHz 立体声 PCM float32），
/// 这里统一转换成 48000Hz 立体声 PCM16。采样率已是 48000Hz 时走同一套代码路径，
/// 结果等同透传。
/// </summary>
public static class Pcm16
{
    public static byte[] To48kStereo(byte[] buffer, int bytes, WaveFormat fmt)
    {
        var channels = fmt.Channels;
        var sampleRate = fmt.SampleRate;
        var bytesPerSample = fmt.BitsPerSample / 8;
        if (channels <= 0 || bytesPerSample <= 0) return Array.Empty<byte>();
        // A trailing partial frame is dropped.
        var frames = bytes / (bytesPerSample * channels);
        if (frames <= 0) return Array.Empty<byte>();

        // 先转成 float 立体声 [L,R,L,R...]
        var stereo = new float[frames * 2];
        var isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat;
        for (var i = 0; i < frames; i++)
        {
            float l = 0f, r = 0f;
            // Only the first two channels are read, and a mono input is copied to both sides.
            for (var c = 0; c < channels && c < 2; c++)
            {
                var off = (i * channels + c) * bytesPerSample;
                float v;
                if (isFloat) v = BitConverter.ToSingle(buffer, off);
                else v = BitConverter.ToInt16(buffer, off) / 32768f;
                if (c == 0) l = v; else r = v;
            }
            if (channels == 1) r = l;
            stereo[i * 2] = l; stereo[i * 2 + 1] = r;
        }

        // Traced: 441 frames at 44100 Hz gives 441 × 48000 / 44100 = 480 output frames of 4 bytes
        // each.
        var outFrames = sampleRate == 48000 ? frames : (int)(frames * 48000L / sampleRate);
        if (outFrames <= 0) return Array.Empty<byte>();
        var outBuf = new byte[outFrames * 4];
        for (var i = 0; i < outFrames; i++)
        {
            // Output frame 1 maps to 44100 / 48000 = 0.91875, so it takes 8.125% of frame 0 and
            // 91.875% of frame 1. The last frames reuse the final input frame as their neighbour.
            var srcPos = sampleRate == 48000 ? i : (double)i * sampleRate / 48000.0;
            var i0 = (int)srcPos;
            if (i0 >= frames) i0 = frames - 1;
            var i1 = Math.Min(i0 + 1, frames - 1);
            var t = srcPos - i0;
            for (var c = 0; c < 2; c++)
            {
                var v = stereo[i0 * 2 + c] * (1 - t) + stereo[i1 * 2 + c] * t;
                // Scaled to 16 bits and clamped, then written low byte first.
                var s = (short)Math.Clamp((float)v * 32767f, -32768f, 32767f);
                var o = i * 4 + c * 2;
                outBuf[o] = (byte)(s & 0xFF);
                outBuf[o + 1] = (byte)((s >> 8) & 0xFF);
            }
        }
        return outBuf;
    }
}
