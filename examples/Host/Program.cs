using System;
using System.Threading.Tasks;
using BGC.Audio;
using Stimuli.Pod;
using StandIns;

public static partial class Program
{
    public static async Task<int> Main(string[] args)
    {
        // With no arguments the switch sees an empty string and takes the default branch.
        switch (args.Length > 0 ? args[0] : "")
        {
            case "logs": LogsJob(); return 0;
            case "pod": await PodJob(); return 0;
            case "play": PlayJob(); return 0;
            // Calibrate and validate share one job, and the flag selects which start button
            // Connect presses.
            case "calibrate": return CalibrateJob(false, args);
            case "validate": return CalibrateJob(true, args);
            case "view": ViewJob(); return 0;
            case "distractors": DistractorsJob(); return 0;
            case "stage": StageJob(); return 0;
            default:
                Console.Error.WriteLine("usage: Host logs|pod|play|calibrate [ip user password]|validate|view|distractors|stage");
                return 2;
        }
    }

    private static async Task PodJob()
    {
        using (var pod = new StandInPod().Start())
        {
            Console.WriteLine("Ports: " + string.Join(", ", PodManager.GetPorts()));
            bool initialized = await PodManager.Initialize(pod.PortName);
            Console.WriteLine($"Initialize({pod.PortName}): {initialized}\n  Pod: {pod.Describe()}");
            await PodManager.DumpInfoAsync();
            await PodManager.SetGainAsync(AudioChannel.Both, 1.3);
            Console.WriteLine($"SetGainAsync(Both, 1.3)\n  Pod: {pod.Describe()}");
            await PodManager.SetAttenuationAsync(AudioChannel.Left, 35.26);
            Console.WriteLine($"SetAttenuationAsync(Left, 35.26)\n  Pod: {pod.Describe()}");
            PodManager.SetMuteState(AudioChannel.Both, false);
            await Task.Delay(500);
            Console.WriteLine($"SetMuteState(Both, false)\n  Pod: {pod.Describe()}");
            await PodManager.UpdatePodValueAsync(PodKey.SineFreq, 2000);
            Console.WriteLine($"UpdatePodValueAsync(SineFreq, 2000)\n  Pod: {pod.Describe()}");
            PodManager.Release();
            Console.WriteLine($"Release: Initialized = {PodManager.Initialized}");
        }

        using (var silent = new StandInPod(answers: false).Start())
        {
            bool initialized = await PodManager.Initialize(silent.PortName);
            Console.WriteLine($"Initialize({silent.PortName}) where nothing answers: {initialized}");
        }
    }
}
