using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BGC.Audio;
using BGC.Audio.Audiometry;
using BGC.UI.Dialogs;
using Integrations.SLM;
using Stimuli.CustomCalibration;
using Stimuli.Pod;
using StandIns;
using UnityEngine;
using Xunit;
using static BGC.Audio.Audiometry.AudiometricCalibration;

public class CalibrationPanelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so each test starts its own Pod
    /// and menu scene.
    /// </summary>
    private readonly StandInPod pod = new StandInPod().Start();
    private readonly MenuScene scene = new MenuScene();

    /// <summary>
    /// Field initializers run before this body, so the Pod is started and the scene built before
    /// the data folder is switched.
    /// </summary>
    public CalibrationPanelTests() => TestData.UseNewFolder();

    private void Open() => scene.Menu.PushWindowState(MenuManager.WindowState.Pod_Calibration);

    /// <summary>
    /// xUnit calls this after each test, whether it passed or failed, so a dialog left open is
    /// answered No before the scene and the Pod close.
    /// </summary>
    public void Dispose()
    {
        ModalDialog.Press(ModalDialog.Response.No);
        scene.Close();
        pod.Dispose();
    }

    [Theory]
    [InlineData("1.2.3")]
    [InlineData("256.1.1.1")]
    public void IpCheckRejectsAnAddressThatIsNotFourBytes(string ip)
    {
        Open();
        Assert.False(scene.Connect(false, pod.PortName, ip, "user", "password"));
        Assert.Equal("IP Parsing Error", ModalDialog.Title);
        ModalDialog.Press(ModalDialog.Response.OK);
        // After OK the panel is back at its first prompt, so a failed address leaves nothing half
        // connected.
        Assert.Equal("Connect SLM and enter IP Address", scene.Instructions.text);
    }

    [Fact]
    public void FirstCalibratedPointsGiveTheTargetLevelAndCancelDropsThem()
    {
        Open();
        // Nothing is stored yet, so Validate is not offered.
        Assert.False(scene.Connect(true, pod.PortName, "127.0.0.1", "user", "password"));
        // Without validation the connect succeeds, which leads to a fresh calibration.
        Assert.True(scene.Connect(false, pod.PortName, "127.0.0.1", "user", "password"));
        scene.Continue.Press();
        // 250 Hz from 100 dB HL down: 100 to 85 are above the meter's ceiling; 80 to 65 are stored.
        Assert.True(scene.RunUntil(() => scene.Instructions.text == "Measuring Osc. 250Hz, 60dB", 60));
        // Once the panel is measuring 60 dB, the four points above it, 5 dB apart, have already
        // been stored.
        double[] levels = { 80, 75, 70, 65 };
        // These attenuations are read while the calibration is still under way, before Cancel
        // removes them.
        double[] attenuations = levels.Select(l => EstimateOscillatorAttenuation(Source.Pod, 250, l, AudioChannel.Left)).ToArray();

        // Cancel asks for confirmation first; only Yes ends the run with the canceled error.
        scene.Cancel.Press();
        Assert.Equal("Cancel Calibration?", ModalDialog.Title);
        ModalDialog.Press(ModalDialog.Response.Yes);
        Assert.True(scene.RunUntil(() => scene.Instructions.text == "Calibration Error: Calibration Canceled", 5));
        // NaN and no profile show that the cancel dropped even points that had been measured.
        Assert.True(double.IsNaN(EstimateOscillatorAttenuation(Source.Pod, 250, 80, AudioChannel.Left)));
        Assert.False(HasCalibrationProfile());

        // The measurement under way ends at its next step; then the points are played again.
        scene.RunUntil(() => false, 1);
        var meter = Meter();
        var player = new GameObject("Clip Player").AddComponent<PodAwareClipPlayer>();
        // The target at the meter is the hearing level plus this value for the DD450 at 250 Hz.
        double retspl = RETSPLManager.GetRETSPL("DD450").GetRETSPL(250);
        for (int i = 0; i < levels.Length; i++)
        {
            Engine.Wait(player.PlayOscillatorStimulusAsync(new OscillatorPresentation.Builder(250).DurationMS(30000).Attenuation(AudioChannel.Left, attenuations[i]).Build()));
            // The reading must fall within 1% of the target; a target of 100 dB SPL, for example,
            // accepts 99 to 101.
            Assert.InRange(Engine.Wait(meter.GetToneLevelSPL(250, 5.0, CancellationToken.None)), 0.99 * (levels[i] + retspl), 1.01 * (levels[i] + retspl));
            player.Stop();
            // Waiting until the player has stopped keeps the next point from starting while this
            // one still plays.
            Engine.RunUntil(() => !player.IsPlaying, 5);
        }
    }

    [Fact]
    public void ValidationAgainstAStoredCalibrationEndsWithDeltasNearZero()
    {
        // A stored calibration must exist before the panel opens, since validation is offered only
        // then.
        StoreCalibrationAt80dBHL();
        Open();

        // With a calibration stored, the connect that leads to validation now succeeds.
        Assert.True(scene.Connect(true, pod.PortName, "127.0.0.1", "user", "password"));
        scene.Continue.Press();
        // The panel pauses between ears; Continue starts the right ear once it asks for that
        // headphone.
        Assert.True(scene.WaitForInstructions("Prepare Right (Red) headphone", 120));
        scene.Continue.Press();
        Assert.True(scene.RunUntil(() => ModalDialog.IsShowing, 120));

        Assert.Equal("Validation Complete", ModalDialog.Title);
        // The pattern also reads negative numbers and exponent forms such as 1.2E-05, which the
        // double formatting can produce.
        double[] averages = Regex.Matches(ModalDialog.Body, @"Average \w+ Delta: ([-\d.E]+)dB").Select(m => double.Parse(m.Groups[1].Value)).ToArray();
        // Three averages are expected in the body, and each must lie between 0 and 0.5 dB, so a
        // negative average fails too.
        Assert.Equal(3, averages.Length);
        Assert.All(averages, delta => Assert.InRange(delta, 0.0, 0.5));
        ModalDialog.Press(ModalDialog.Response.A);
        // Answering A returns the panel to its starting prompt.
        Assert.True(scene.RunUntil(() => scene.Instructions.text == "Press a button to initiate calibration", 5));
    }

    private SoundLevelMeter Meter()
    {
        var meter = new SoundLevelMeter("127.0.0.1", "user", "password", false);
        Assert.True(Engine.Wait(meter.Connect("Channel1", CancellationToken.None)));
        return meter;
    }

    /// <summary>
    /// Measures at the meter, through the Pod, the oscillator, a tone, a narrowband and a broadband
    /// noise at 1 kHz for each ear, and stores what gives 80 dB HL as the custom calibration.
    /// </summary>
    private void StoreCalibrationAt80dBHL()
    {
        // The Pod stays initialized through every measurement below and is released only after the
        // results are finalized.
        Assert.True(Engine.Wait(PodManager.Initialize(pod.PortName)));
        var meter = Meter();
        var player = new GameObject("Clip Player").AddComponent<PodAwareClipPlayer>();
        InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
        // These edges are 1000 divided and multiplied by 2^(1/6), about 890.9 and 1122.5 Hz, one
        // third of an octave wide and the same band GetToneLevelSPL uses for a 1 kHz tone.
        double lower = 1000 / Math.Pow(2, 1 / 6.0), upper = 1000 * Math.Pow(2, 1 / 6.0);

        foreach (AudioChannel ear in new[] { AudioChannel.Left, AudioChannel.Right })
        {
            Engine.Wait(player.PlayOscillatorStimulusAsync(new OscillatorPresentation.Builder(1000).DurationMS(30000).Attenuation(ear, 40).Build()));
            double measured = Engine.Wait(meter.GetToneLevelSPL(1000, 5.0, CancellationToken.None));
            // The oscillator plays at 40 dB attenuation and reads M against a target T for 80 dB
            // HL, and the stored attenuation adds the excess: M 90 and T 87 give 43, assuming one
            // dB less level per dB of attenuation.
            PushOscillatorCalibrationValue(80, 1000, ear, 40 + measured - GetLevelSPL(Source.Pod, 1000, 80));
            player.Stop();
            Engine.RunUntil(() => !player.IsPlaying, 5);

            var tone = new PodCalibrationTone { Frequency = 1000, PresentationChannel = ear, TargetRMS = 0.01 };
            Engine.Wait(player.PlayStreamAsync(tone.ConstructSound().BuildStream()));
            measured = Engine.Wait(meter.GetToneLevelSPL(1000, 5.0, CancellationToken.None));
            // The RMS is scaled by 10^((T − M)/20) so the level moves by the missing decibels: at
            // RMS 0.01, M 70 and T 80 give about 0.0316.
            PushCalibrationValue(80, CalibrationSet.Tone, 1000, ear, 0.01 * Math.Pow(10, (GetLevelSPL(Source.Pod, 1000, 80) - measured) / 20));

            var band = new PodCalibrationBand { CenterFrequency = 1000, LowerFrequency = lower, UpperFrequency = upper, PresentationChannel = ear, TargetRMS = 0.01 };
            Engine.Wait(player.PlayStreamAsync(band.ConstructSound().BuildStream()));
            measured = Engine.Wait(meter.GetNarrowBandLevelSPL(lower, upper, 5.0, CancellationToken.None));
            // The narrowband point is worked out the same way, with the meter measuring only the
            // third-octave band the noise fills.
            PushCalibrationValue(80, CalibrationSet.Narrowband, 1000, ear, 0.01 * Math.Pow(10, (GetLevelSPL(Source.Pod, 1000, 80) - measured) / 20));

            band = new PodCalibrationBand { PresentationChannel = ear, TargetRMS = 0.01 };
            Engine.Wait(player.PlayStreamAsync(band.ConstructSound().BuildStream()));
            measured = Engine.Wait(meter.GetBroadBandLevelSPL(5.0, CancellationToken.None));
            // The broadband point is stored under 2000 Hz, and its target is the 80 dB HL level
            // for 2000 Hz.
            PushCalibrationValue(80, CalibrationSet.Broadband, 2000, ear, 0.01 * Math.Pow(10, (GetLevelSPL(Source.Pod, 2000, 80) - measured) / 20));
            player.Stop();
        }
        // Both ears' oscillator, tone, narrowband and broadband points are pushed before the
        // results are finalized.
        FinalizeCalibrationResults();
        PodManager.Release();
    }
}
