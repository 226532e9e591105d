/*
 * Tests for the menu panel that shows the saved calibration. It lists the recorded levels in a
 * dropdown and fills one table row per frequency (or band) with the level in dB of each ear's RMS.
 * Values that are missing are shown as n/a. Each test builds a new MenuScene over an empty data
 * folder and closes it in Dispose.
 */
using System;
using System.Linq;
using BGC.Audio;
using BGC.Audio.Audiometry;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static BGC.Audio.Audiometry.AudiometricCalibration;

public class ViewPanelTests : IDisposable
{
    private readonly MenuScene scene;

    public ViewPanelTests()
    {
        TestData.UseNewFolder();
        scene = new MenuScene();
    }

    public void Dispose() => scene.Close();

    /// <summary>
    /// Joins the text of the first three children of each active row, which are the frequency and
    /// the two ears, and skips rows that are hidden.
    /// </summary>
    private string[] Rows() => Enumerable.Range(0, scene.Table.childCount)
        .Select(i => scene.Table.GetChild(i))
        .Where(row => row.gameObject.activeSelf)
        .Select(row => string.Join(" | ", Enumerable.Range(0, 3).Select(c => row.GetChild(c).GetComponent<Text>().text)))
        .ToArray();

    [Fact]
    public void ShowsTheRowsOfTheLevelNearest70dBWithNaNAsNotAvailable()
    {
        InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
        foreach (double level in new[] { 40.0, 65.0, 80.0 })
        {
            PushCalibrationValue(level, CalibrationSet.Tone, 500, AudioChannel.Left, 0.001 * level);
            PushCalibrationValue(level, CalibrationSet.Tone, 500, AudioChannel.Right, 0.002 * level);
        }
        PushCalibrationValue(65, CalibrationSet.Tone, 4000, AudioChannel.Left, 0.1);
        PushCalibrationValue(70, CalibrationSet.Broadband, 2000, AudioChannel.Right, 0.01);
        FinalizeCalibrationResults();

        scene.Menu.PushWindowState(MenuManager.WindowState.Pod_ViewCalibration);

        Assert.Equal(new[] { "40 dB", "65 dB", "80 dB" }, scene.Level.options.Select(o => o.text));
        // 65 dB is the recorded level nearest 70 dB, so it is selected.
        Assert.Equal("65 dB", scene.Level.captionText);
        // The 500 Hz values at 65 dB are 0.065 and 0.13 RMS, and 20·log10 of each gives -23.7 and
        // -17.7 dB. At 4000 Hz, 0.1 gives -20.0 dB, and no right value was pushed.
        Assert.Equal(new[] { "500 Hz | -23.7 dB | -17.7 dB", "4000 Hz | -20.0 dB | n/a" }, Rows());

        scene.Type.value = 2;
        // Type option 2 shows the broadband set, where the right ear's 0.01 gives -40.0 dB.
        Assert.Equal(new[] { "Broadband | n/a | -40.0 dB" }, Rows());

        scene.Back.Press();
        // Pressing Back leaves the panel, so its Back button is no longer active.
        Assert.False(scene.Back.isActiveAndEnabled);
    }

    [Fact]
    public void WithoutACalibrationItSaysSo()
    {
        scene.Menu.PushWindowState(MenuManager.WindowState.Pod_ViewCalibration);

        Assert.Equal("No Calibration", scene.Date.text);
        // With no profile, the type dropdown holds a single n/a option and the table is empty.
        Assert.Equal("n/a", Assert.Single(scene.Type.options).text);
        Assert.Empty(Rows());
    }
}
