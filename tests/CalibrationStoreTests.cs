/*
 * Tests for the audiometric calibration store, driven through its static calls. Each test starts a
 * calibration or validation against the DD450 reference table and pushes measured values. It then
 * checks estimates, the HL/SPL conversion, or the profile and results read back. A calibration has
 * to be initiated before values are pushed, and it ends either by being finalized into the custom
 * profile on disk or by being dropped.
 */
using System;
using System.IO;
using BGC.Audio;
using BGC.Audio.Audiometry;
using Xunit;
using static BGC.Audio.Audiometry.AudiometricCalibration;

public class CalibrationStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with its own empty data
    /// folder and no saved profile.
    /// </summary>
    public CalibrationStoreTests() => TestData.UseNewFolder();

    [Fact]
    public void EstimateMovesFromTheNearestCalibratedLevelByTheDifference()
    {
        InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
        PushCalibrationValue(60, CalibrationSet.Tone, 1000, AudioChannel.Left, 0.01);
        PushCalibrationValue(80, CalibrationSet.Tone, 1000, AudioChannel.Left, 0.2);
        PushOscillatorCalibrationValue(60, 1000, AudioChannel.Right, 40.0);

        // 66 dB is 6 dB from the 60 dB point and 14 dB from the 80 dB point, so the estimate
        // starts from 0.01 and scales by 10^(6/20), giving about 0.01995.
        Assert.Equal(0.01 * Math.Pow(10, 6 / 20.0), EstimateRMS(Source.Pod, CalibrationSet.Tone, 1000, 66, AudioChannel.Left), 12);
        // 76 dB is nearest the 80 dB point (4 dB below it), so the estimate is 0.2 × 10^(-4/20),
        // about 0.1262.
        Assert.Equal(0.2 * Math.Pow(10, -4 / 20.0), EstimateRMS(Source.Pod, CalibrationSet.Tone, 1000, 76, AudioChannel.Left), 12);
        // Attenuation moves opposite to level: 40 dB of attenuation at 60 dB becomes 35 dB at 65
        // dB.
        Assert.Equal(35.0, EstimateOscillatorAttenuation(Source.Pod, 1000, 65, AudioChannel.Right), 12);
        // No value was pushed for the right ear's tone or for 2000 Hz, so both estimates come back
        // as NaN rather than borrowing another ear or frequency.
        Assert.True(double.IsNaN(EstimateRMS(Source.Pod, CalibrationSet.Tone, 1000, 60, AudioChannel.Right)));
        Assert.True(double.IsNaN(EstimateRMS(Source.Pod, CalibrationSet.Tone, 2000, 60, AudioChannel.Left)));
        DropCalibrationResults(Source.Pod);
    }

    [Fact]
    public void FinalizedCalibrationIsTheCustomOneWhenReadAgainAndADroppedOneChangesNothing()
    {
        string folder = TestData.UseNewFolder();
        // The folder made just above is still empty, so there is no profile yet.
        Assert.False(HasCalibrationProfile());
        InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
        PushCalibrationValue(70, CalibrationSet.Broadband, 2000, AudioChannel.Right, 0.05);
        // Finalizing writes Calibration/CustomCalibration.json into the current data folder, which
        // the next lines copy.
        FinalizeCalibrationResults();

        // Another data folder holding the same file: the store reads it from disk.
        string copy = TestData.UseNewFolder();
        Directory.CreateDirectory(Path.Combine(copy, "Calibration"));
        File.Copy(Path.Combine(folder, "Calibration", "CustomCalibration.json"), Path.Combine(copy, "Calibration", "CustomCalibration.json"));
        InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
        PushCalibrationValue(70, CalibrationSet.Broadband, 2000, AudioChannel.Right, 0.5);
        // This second calibration, with 0.5 instead of 0.05, is dropped, so it must not reach the
        // custom profile.
        DropCalibrationResults(Source.Pod);

        CalibrationProfile profile = GetCustomCalibration();
        Assert.True((DateTime.Now - profile.CalibrationDate).TotalMinutes < 5);
        Assert.Equal(0.05, Assert.Single(profile.Broadband.Points).RightRMS);
        // Only the right ear was pushed, so the left value of the same point stays NaN.
        Assert.True(double.IsNaN(profile.Broadband.Points[0].LeftRMS));
        Assert.Equal(0.05, EstimateRMS(Source.Custom, CalibrationSet.Broadband, 2000, 70, AudioChannel.Right));
        // After the drop, the Pod source has no values, even at the exact level that the custom
        // profile holds.
        Assert.True(double.IsNaN(EstimateRMS(Source.Pod, CalibrationSet.Broadband, 2000, 70, AudioChannel.Right)));
    }

    [Fact]
    public void LevelsConvertBetweenHLAndSPLThroughTheDD450Table()
    {
        InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
        // 65.5 − 60 means DD450 gives 5.5 dB at 1000 Hz.
        Assert.Equal(65.5, GetLevelSPL(Source.Pod, 1000, 60));
        // 5 kHz lies between 4 kHz (9.5) and 6 kHz (17.0), interpolated in log frequency.
        double retspl5k = 9.5 + 7.5 * Math.Log(5000.0 / 4000.0) / Math.Log(6000.0 / 4000.0);
        // The interpolated value is about 9.5 + 7.5 × 0.5503 ≈ 13.63 dB, so 40 dB HL is about
        // 53.63 dB SPL.
        Assert.Equal(40 + retspl5k, GetLevelSPL(Source.Pod, 5000, 40), 12);
        Assert.Equal(40, GetLevelHL(Source.Pod, 5000, 40 + retspl5k), 12);
        Assert.Equal(56.0, RETSPLManager.GetRETSPL("DD450").GetRETSPL(16000));
        // A table name that is not known yields null rather than an exception.
        Assert.Null(RETSPLManager.GetRETSPL("TDH39"));
        DropCalibrationResults(Source.Pod);
    }

    [Fact]
    public void ValidationResultsKeepTheAttemptedAndMeasuredLevelsPerEar()
    {
        InitiateValidation(RETSPLManager.GetRETSPL("DD450"));
        PushValidationValue(80, CalibrationSet.Tone, 1000, AudioChannel.Left, 0.1, 79.5);
        PushValidationValue(80, CalibrationSet.Tone, 1000, AudioChannel.Right, 0.1, 81.0);
        PushValidationValue(80, CalibrationSet.Narrowband, 2000, AudioChannel.Right, 0.1, 80.25);
        PushValidationValue(80, CalibrationSet.Broadband, 2000, AudioChannel.Left, 0.1, 78.0);
        ValidationResults results = FinalizeValidationResults();

        // Pure-tone results are nested by frequency and then by level, and both of those lists
        // hold exactly one entry here.
        var tone = Assert.Single(Assert.Single(results.PureTone.Points).Levels.Points);
        Assert.Equal((80.0, 79.5, 81.0), (tone.AttemptedLevelHL, tone.LeftLevelHL, tone.RightLevelHL));
        var band = Assert.Single(results.Narrowband.Points);
        Assert.Equal(2000, band.Frequency);
        Assert.True(double.IsNaN(band.Levels.Points[0].LeftLevelHL));
        Assert.Equal(80.25, band.Levels.Points[0].RightLevelHL);
        // Broadband points carry the ear levels directly, with no nested list of levels.
        Assert.Equal(78.0, Assert.Single(results.Broadband.Points).LeftLevelHL);
    }
}
