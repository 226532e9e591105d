/*
 * Tests for PodManager's serial protocol against the simulated Pod: the handshake, the conversion
 * of dB values to device steps, a refused value being rolled back, and a setting that still ends
 * when the device is gone. Each test initializes the manager on a new Pod port, and Dispose
 * releases the manager after every test.
 */
using System;
using System.Threading.Tasks;
using BGC.Audio;
using Stimuli.Pod;
using StandIns;
using Xunit;

public class PodTests : IDisposable
{
    public PodTests() => TestData.UseNewFolder();

    public void Dispose() => PodManager.Release();

    [Theory]
    [InlineData(false, new[] { "INIT", "HELP" })]
    [InlineData(true, new[] { "INIT", "WAKE", "INIT", "HELP" })]
    public async Task HandshakeLoadsTheHelpStateAndLeavesTheResetState(bool asleep, string[] handshake)
    {
        using (var pod = new StandInPod(asleep).Start())
        {
            Assert.True(await PodManager.Initialize(pod.PortName));

            Assert.Equal(handshake, pod.Received[..handshake.Length]);
            // Only the first 47 characters are compared, which covers the ear values reported by
            // HELP.
            Assert.Equal("LM=1 RM=1 LS=1 RS=1 LA=1599 RA=1599 LG=15 RG=15", pod.Describe()[..47]);
            // HELP told that both filters are narrowband already, so only the gain is sent.
            int sent = pod.Received.Length;
            await PodManager.PrepareNarrowbandFilterAsync(AudioChannel.Both, 1000.0);
            Assert.Equal(new[] { "LG=0", "RG=0" }, pod.Received[sent..]);
        }
    }

    [Fact]
    public async Task SettingThePodRefusesIsRolledBack()
    {
        using (var pod = new StandInPod().Start())
        {
            Assert.True(await PodManager.Initialize(pod.PortName));

            // The simulated Pod refuses 2000, and the manager's cached value goes back to the
            // Pod's 1599.
            await PodManager.UpdatePodValueAsync(PodKey.LeftAttenuation, 2000);
            Assert.Equal(1599, pod["LA"]);
            int sent = pod.Received.Length;
            // The rolled back value is the Pod's own, so setting it sends nothing.
            await PodManager.SetAttenuationAsync(AudioChannel.Left, 159.9);
            Assert.Equal(sent, pod.Received.Length);
        }
    }

    [Fact]
    public async Task AttenuationAndGainReachTheDeviceInItsSteps()
    {
        using (var pod = new StandInPod().Start())
        {
            Assert.True(await PodManager.Initialize(pod.PortName));

            await PodManager.SetAttenuationAsync(AudioChannel.Left, 35.26);
            await PodManager.SetAttenuationAsync(AudioChannel.Right, 200.0);
            // 35.26 dB rounds to 353 tenths, and 200 dB is capped at 1599.
            Assert.Equal((353, 1599), (pod["LA"], pod["RA"]));
            await PodManager.SetAttenuationAsync(AudioChannel.Both, -5.0);
            // A negative attenuation is clamped to 0.
            Assert.Equal((0, 0), (pod["LA"], pod["RA"]));

            await PodManager.SetGainAsync(AudioChannel.Both, 1.3);
            // A gain of 1.3 is sent as 3.
            Assert.Equal((3, 3), (pod["LG"], pod["RG"]));
        }
    }

    [Fact]
    public async Task WhenThePodIsUnpluggedASettingStillEnds()
    {
        var pod = new StandInPod().Start();
        Assert.True(await PodManager.Initialize(pod.PortName));
        // The port is closed after initializing, so the next setting has no device to answer it.
        pod.Dispose();

        Task set = PodManager.SetAttenuationAsync(AudioChannel.Left, 50.0);
        // The setting has to finish within 10 seconds instead of waiting forever for a reply.
        Assert.Same(set, await Task.WhenAny(set, Task.Delay(10_000)));
    }
}
