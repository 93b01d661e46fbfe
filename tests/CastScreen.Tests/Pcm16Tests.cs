using CastScreen.Windows;
using NAudio.Wave;
using Xunit;

namespace CastScreen.Tests;

public class Pcm16Tests
{
    private static short Sample(byte[] pcm, int frame, int channel) => BitConverter.ToInt16(pcm, frame * 4 + channel * 2);

    private static byte[] Floats(params float[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void Resamples44100FloatStereoTo48kByLinearInterpolation()
    {
        var input = Floats(Enumerable.Range(0, 441).SelectMany(i => new[] { i / 1000f, -i / 1000f }).ToArray());
        var pcm = Pcm16.To48kStereo(input, input.Length, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));

        Assert.Equal(480 * 4, pcm.Length);
        Assert.Equal(0, Sample(pcm, 0, 0));
        Assert.Equal(30, Sample(pcm, 1, 0));        // source position 0.91875
        Assert.Equal(-30, Sample(pcm, 1, 1));
        Assert.Equal(7225, Sample(pcm, 240, 0));    // halfway between frames 220 and 221
        Assert.Equal(14417, Sample(pcm, 479, 0));   // clamped to the last source frame
    }

    [Fact]
    public void CopiesMonoToBothSidesAndClampsAboveFullScale()
    {
        var mono = BitConverter.GetBytes((short)16384);
        var pcm = Pcm16.To48kStereo(mono, mono.Length, new WaveFormat(48000, 16, 1));
        Assert.Equal(new short[] { 16383, 16383 }, new[] { Sample(pcm, 0, 0), Sample(pcm, 0, 1) });

        var loud = Floats(2f, -2f);
        pcm = Pcm16.To48kStereo(loud, loud.Length, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        Assert.Equal(new short[] { 32767, -32768 }, new[] { Sample(pcm, 0, 0), Sample(pcm, 0, 1) });
    }

    [Fact]
    public void GivesNothingWithoutChannelsOrAWholeFrame()
    {
        var noChannels = WaveFormat.CreateCustomFormat(WaveFormatEncoding.Pcm, 48000, 0, 0, 0, 16);
        Assert.Empty(Pcm16.To48kStereo(new byte[64], 64, noChannels));
        Assert.Empty(Pcm16.To48kStereo(new byte[64], 3, new WaveFormat(48000, 16, 2)));
    }
}
