/*
 * Tests for PodAwareClipPlayer against a simulated Pod on a serial port. Each test starts the
 * simulated Pod and initializes PodManager on its port, then plays a calibration stream or an
 * oscillator presentation. It reads back the values the player set on the device, and the player's
 * stream and notifier. Dispose stops the player before it releases the manager and then closes the
 * Pod, so nothing is sent to a port that is already closed.
 */
using System;
using System.Linq;
using BGC.Audio;
using Stimuli.CustomCalibration;
using Stimuli.Pod;
using StandIns;
using UnityEngine;
using Xunit;

public class PlaybackTests : IDisposable
{
    private readonly StandInPod pod = new StandInPod().Start();
    private readonly PodAwareClipPlayer player = new GameObject("Clip Player").AddComponent<PodAwareClipPlayer>();
    /// <summary>
    /// Counts how many times the player reported that playback ended.
    /// </summary>
    private int notified;

    public PlaybackTests()
    {
        TestData.UseNewFolder();
        player.SetPlaybackEndedNotifier(() => notified++);
        // The handshake must succeed before any test plays, or the Pod-specific values would never
        // be sent.
        Assert.True(Engine.Wait(PodManager.Initialize(pod.PortName)));
    }

    public void Dispose()
    {
        player.Stop();
        PodManager.Release();
        pod.Dispose();
    }

    [Theory]
    [InlineData(1e-5, 600, 1000.0)]
    [InlineData(1e-4, 400, 100.0)]
    [InlineData(1e-3, 200, 10.0)]
    [InlineData(0.1, 0, 1.0)]
    public void AttenuationBandIsMadeUpByScalingTheStream(double targetRMS, int attenuation, double scale)
    {
        var tone = new PodCalibrationTone { Frequency = 1000.0, PresentationChannel = AudioChannel.Left, TargetRMS = targetRMS };
        // The attenuation values are in tenths of a dB: 600 is 60 dB, and the stream is scaled by
        // 10^(60/20) = 1000 to make up for it. For the first three rows the stream therefore plays
        // at 0.01 RMS, while 0.1 needs no attenuation and no scaling.
        Engine.Wait(player.PlayStreamAsync(tone.ConstructSound().BuildStream()));

        // Both ears get the same attenuation even though only the left ear presents the tone.
        Assert.Equal((attenuation, attenuation), (pod["LA"], pod["RA"]));
        Assert.Equal(targetRMS * scale, player.Stream.GetChannelRMS().First(), 9);
        Assert.Equal((0, 0), (pod["LM"], pod["RM"]));
        Assert.Equal((StandInPod.SourceAudioInput, StandInPod.SourceAudioInput), (pod["LS"], pod["RS"]));
    }

    [Fact]
    public void EachEarsFilterFollowsItsPresentationConstraint()
    {
        var tone = new PodCalibrationTone { Frequency = 4000.0, PresentationChannel = AudioChannel.Left, TargetRMS = 0.01 };
        Engine.Wait(player.PlayStreamAsync(tone.ConstructSound().BuildStream()));
        // Tone: high-pass at its frequency with -10 dB gain; the silent right ear has no constraint: bypass.
        Assert.Equal((1, 4000, -20), (pod["LT"], pod["LF"], pod["LG"]));
        Assert.Equal((0, 0), (pod["RT"], pod["RG"]));

        var band = new PodCalibrationBand { CenterFrequency = 2000.0, LowerFrequency = 1782.0, UpperFrequency = 2245.0, PresentationChannel = AudioChannel.Right, TargetRMS = 0.01 };
        Engine.Wait(player.PlayStreamAsync(band.ConstructSound().BuildStream()));
        // A band with a center frequency uses filter type 2 at that center with gain 0.
        Assert.Equal((2, 2000, 0), (pod["RT"], pod["RF"], pod["RG"]));

        band.CenterFrequency = double.NaN;
        Engine.Wait(player.PlayStreamAsync(band.ConstructSound().BuildStream()));
        // With a NaN center, the right filter goes back to type 0 with gain 0.
        Assert.Equal((0, 0), (pod["RT"], pod["RG"]));
    }

    [Fact]
    public void OscillatorPresentationPlaysForItsDurationAndEndsThroughUpdate()
    {
        var presentation = new OscillatorPresentation.Builder(2000.0).Pulse(200, 200, 1).Attenuation(AudioChannel.Left, 30.0).Build();
        Engine.Wait(player.PlayOscillatorStimulusAsync(presentation));

        Assert.True(player.IsPlaying);
        // The 30 dB attenuation is sent as 300, and 2000 Hz is used both for the oscillator
        // frequency and for the left filter.
        Assert.Equal((0, StandInPod.SourceOscillator, 300, 2000, 2, 2000), (pod["LM"], pod["LS"], pod["LA"], pod["SF"], pod["LT"], pod["LF"]));
        // The two pulse values of 200 reach the Pod as 20 each.
        Assert.Equal((1, 20, 20, 0), (pod["LP"], pod["PP"], pod["PM"], pod["LG"]));
        // The right ear is not part of the presentation, so it is left at 1.
        Assert.Equal(1, pod["RM"]);

        float started = Time.time;
        // Playback stops on its own through the player's update loop within 5 seconds, and the
        // elapsed time is checked against 0.35–2 s.
        Assert.True(Engine.RunUntil(() => !player.IsPlaying, 5));
        Assert.InRange(Time.time - started, 0.35f, 2f);
        Assert.Equal((1, 1), (pod["LM"], pod["RM"]));
        // When playback ends, both ears return to 1 and the notifier fires exactly once.
        Assert.Equal(1, notified);
    }

    [Fact]
    public void WithoutAPodTheStreamPlaysPlainly()
    {
        PodManager.Release();
        var tone = new PodCalibrationTone { Frequency = 1000.0, PresentationChannel = AudioChannel.Right, TargetRMS = 1e-4 };
        player.PlayStream(tone.ConstructSound().BuildStream());

        Assert.True(player.IsPlaying);
        // With no Pod attached, the right channel plays at the unscaled 1e-4 and the left channel
        // is silent.
        Assert.Equal(new[] { 0.0, 1e-4 }, player.Stream.GetChannelRMS().Select(r => Math.Round(r, 12)));
        // The Pod keeps the 1599 it had after the handshake, because nothing was sent to it.
        Assert.Equal(1599, pod["LA"]);
    }
}
