/*
 * Plays calibration tones, bands and oscillator presentations through a PodAwareClipPlayer while a
 * StandInPod runs. After each it prints the played per-channel RMS and the Pod's described state,
 * and it finally plays one tone with the Pod released. The tone and band objects are changed
 * between plays, and each BuildStream reads their current values, so one constructed sound serves
 * several settings. Every stream play is waited on, reported and stopped before the next starts.
 */
using System;
using System.Linq;
using BGC.Audio;
using Stimuli.CustomCalibration;
using Stimuli.Pod;
using StandIns;
using UnityEngine;

public static partial class Program
{
    private static void PlayJob()
    {
        var player = new GameObject("Clip Player").AddComponent<PodAwareClipPlayer>();
        player.SetPlaybackEndedNotifier(() => Console.WriteLine("  playback-ended notifier called"));

        var tone = new PodCalibrationTone { Frequency = 1000.0, PresentationChannel = AudioChannel.Left };
        var toneSound = tone.ConstructSound();
        var band = new PodCalibrationBand { CenterFrequency = 1000.0, LowerFrequency = 891.0, UpperFrequency = 1122.0, PresentationChannel = AudioChannel.Right, TargetRMS = 0.01 };
        var bandSound = band.ConstructSound();

        using (var pod = new StandInPod().Start())
        {
            // Engine.Wait blocks on the Initialize task, and its bool result is printed.
            Console.WriteLine($"Initialize({pod.PortName}): {Engine.Wait(PodManager.Initialize(pod.PortName))}");

            // Four target RMS values, from 1e-5 up to 0.1, reuse the same toneSound; only
            // TargetRMS changes.
            foreach (double rms in new[] { 1e-5, 1e-4, 1e-3, 0.1 })
            {
                tone.TargetRMS = rms;
                Engine.Wait(player.PlayStreamAsync(toneSound.BuildStream()));
                Console.WriteLine($"Tone 1000 Hz left, TargetRMS {rms}: played RMS {Rms(player)}\n  Pod: {pod.Describe()}");
                player.Stop();
            }

            Engine.Wait(player.PlayStreamAsync(bandSound.BuildStream()));
            Console.WriteLine($"Narrowband 891-1122 Hz right, TargetRMS 0.01: played RMS {Rms(player)}\n  Pod: {pod.Describe()}");
            player.Stop();

            // A NaN centre turns bandSound into a broadband 2000 to 14000 Hz noise on the next
            // BuildStream, with no new sound object.
            band.CenterFrequency = double.NaN;
            band.LowerFrequency = 2000.0;
            band.UpperFrequency = 14000.0;
            Engine.Wait(player.PlayStreamAsync(bandSound.BuildStream()));
            Console.WriteLine($"Broadband 2-14 kHz right, TargetRMS 0.01: played RMS {Rms(player)}\n  Pod: {pod.Describe()}");
            player.Stop();

            var presentations = new[]
            {
                ("Oscillator 1000 Hz, 300 ms, attenuation 40 dB both ears",
                    new OscillatorPresentation.Builder(1000.0).DurationMS(300).Attenuation(AudioChannel.Both, 40.0).Build()),
                ("Oscillator 2000 Hz, pulsed 200/200 ms x3, attenuation 30 dB left",
                    new OscillatorPresentation.Builder(2000.0).Pulse(200, 200, 3).Attenuation(AudioChannel.Left, 30.0).Build()),
            };
            // Each presentation is awaited until it starts, then polled for up to 10 s until it
            // stops. The first lasts 300 ms; the pulsed one lasts about 3 × (200 + 200) = 1200 ms.
            foreach (var (title, presentation) in presentations)
            {
                Engine.Wait(player.PlayOscillatorStimulusAsync(presentation));
                Console.WriteLine($"{title}: playing {player.IsPlaying}\n  Pod: {pod.Describe()}");
                Engine.RunUntil(() => !player.IsPlaying, 10);
                Console.WriteLine($"  ended: playing {player.IsPlaying}\n  Pod: {pod.Describe()}");
            }

            PodManager.Release();
        }

        tone.TargetRMS = 0.05;
        player.PlayStream(toneSound.BuildStream());
        Console.WriteLine($"Without a Pod: tone played plainly, playing {player.IsPlaying}, RMS {Rms(player)}");
        player.Stop();
    }

    /// <summary>
    /// One G4 value per channel, for example "[0.01, 0]" for a left-only tone.
    /// </summary>
    private static string Rms(BGCClipPlayer player) =>
        "[" + string.Join(", ", player.Stream.GetChannelRMS().Select(r => r.ToString("G4"))) + "]";
}
