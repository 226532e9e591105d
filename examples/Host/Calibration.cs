/*
 * Drives the Pod calibration screen through MenuScene as a user would, against a StandInPod
 * started for the run. It prints each instruction and dialog, then the stored calibration and the
 * view screen. CalibrateJob returns 0 when it reaches the end. It returns 1 through Stopped when
 * Connect returns false, when a wait times out or when a dialog interrupts. Stopped reports the
 * dialog if one is showing, and otherwise the last instruction. Both exits call
 * PodManager.Release, and ViewJob opens and prints the view screen with no Pod at all.
 */
using System;
using System.Linq;
using BGC.Audio.Audiometry;
using BGC.UI.Dialogs;
using Pod;
using Stimuli.Pod;
using StandIns;
using UnityEngine;
using UnityEngine.UI;

public static partial class Program
{
    /// <summary>Presses through the calibration screen as a user: connect, Left, Right, Complete.</summary>
    private static int CalibrateJob(bool validate, string[] args)
    {
        // args[0] is the job name chosen in Main. args[1] is the meter IP (loopback by default),
        // args[2] the user name and args[3] the password, each with a fallback when absent.
        string ip = args.Length > 1 ? args[1] : "127.0.0.1";
        using (var pod = new StandInPod().Start())
        {
            var scene = new MenuScene();
            scene.Menu.PushWindowState(MenuManager.WindowState.Pod_Calibration);
            if (!scene.Connect(validate, pod.PortName, ip, args.Length > 2 ? args[2] : "user", args.Length > 3 ? args[3] : "password"))
                return Stopped(scene);

            scene.Continue.Press();
            // 3 * 3600 = 10800 seconds, three hours, so in practice the wait ends only on this
            // instruction or on a dialog.
            if (!scene.WaitForInstructions("Prepare Right (Red) headphone", 3 * 3600))
                return Stopped(scene);
            scene.Continue.Press();
            // A modal dialog is expected after the second headphone. It is printed and answered
            // with response A. The five-second wait for the start instruction that follows is not
            // checked.
            if (!scene.RunUntil(() => ModalDialog.IsShowing, 3 * 3600))
                return Stopped(scene);
            Console.WriteLine($"Dialog \"{ModalDialog.Title}\": {ModalDialog.Body}");
            ModalDialog.Press(ModalDialog.Response.A);
            scene.RunUntil(() => scene.Instructions.text == "Press a button to initiate calibration", 5);

            // The counts come from the profile as stored, not from the screen; Count sums level
            // points across all frequencies.
            CalibrationProfile profile = AudiometricCalibration.GetCustomCalibration();
            Console.WriteLine($"Stored calibration of {profile.CalibrationDate}: " +
                $"oscillator {Count(profile.Oscillator)}, pure tone {Count(profile.PureTone)}, narrowband {Count(profile.Narrowband)} " +
                $", broadband {profile.Broadband.Points.Count} points");

            // View and Back are each followed by a one-second RunUntil before the screen is read,
            // so any instruction they cause is printed first.
            scene.View.Press();
            scene.RunUntil(() => true, 1);
            scene.PrintView();
            scene.Back.Press();
            scene.RunUntil(() => true, 1);
            Console.WriteLine($"Back: calibration screen shown again: {scene.CalibrationPanel.gameObject.activeSelf}; {scene.Instructions.text}");
            PodManager.Release();
            return 0;
        }
    }

    /// <summary>
    /// For example, two frequencies with 3 and 4 level points print "2 frequencies, 7 points".
    /// </summary>
    private static string Count(FrequencyCollection collection) =>
        $"{collection.Points.Count} frequencies, {collection.Points.Sum(p => p.Levels.Points.Count)} points";

    private static int Stopped(MenuScene scene)
    {
        Console.WriteLine(ModalDialog.IsShowing ? $"Dialog \"{ModalDialog.Title}\": {ModalDialog.Body}" : $"Stopped at: {scene.Instructions.text}");
        PodManager.Release();
        return 1;
    }

    private static void ViewJob()
    {
        var scene = new MenuScene();
        scene.Menu.PushWindowState(MenuManager.WindowState.Pod_ViewCalibration);
        scene.PrintView();
    }
}
