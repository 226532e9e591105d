// Replacement for the BGC tools' audiometric calibration store (BGC.Audio.Audiometry). A
// calibration in progress collects points until it is finalised as the custom calibration, which
// is saved to <data folder>/Calibration/CustomCalibration.json and read back at first use.
// Sources: Pod reads the calibration in progress; Custom and Simulation read the stored one.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BGC.Audio.Audiometry
{
    public static class AudiometricCalibration
    {
        public enum Source
        {
            Pod,
            Custom,
            Simulation
        }

        public enum CalibrationSet
        {
            None,
            Tone,
            Narrowband,
            Broadband
        }

        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            WriteIndented = true,
        };

        private static CalibrationProfile calibrationInProgress;
        private static CalibrationProfile customCalibration;
        private static string loadedFrom;
        private static ValidationResults validationInProgress;

        private static string CalibrationFile =>
            Path.Combine(UnityEngine.Application.persistentDataPath, "Calibration", "CustomCalibration.json");

        private static CalibrationProfile StoredCalibration
        {
            get
            {
                if (loadedFrom != CalibrationFile)
                {
                    loadedFrom = CalibrationFile;
                    customCalibration = File.Exists(loadedFrom)
                        ? JsonSerializer.Deserialize<CalibrationProfile>(File.ReadAllText(loadedFrom), jsonOptions)
                        : null;
                }
                return customCalibration;
            }
        }

        private static CalibrationProfile GetProfile(Source source) =>
            source == Source.Pod ? calibrationInProgress : StoredCalibration;

        #region Calibration

        public static void InitiateCalibration(RETSPL retspl)
        {
            calibrationInProgress = new CalibrationProfile { Transducer = retspl?.Name };
        }

        public static void PushCalibrationValue(double levelHL, CalibrationSet calibrationSet, double frequency, AudioChannel channel, double rms)
        {
            switch (calibrationSet)
            {
                case CalibrationSet.Tone:
                    calibrationInProgress.PureTone.FindOrAdd(frequency).Set(levelHL, channel, rms);
                    break;
                case CalibrationSet.Narrowband:
                    calibrationInProgress.Narrowband.FindOrAdd(frequency).Set(levelHL, channel, rms);
                    break;
                case CalibrationSet.Broadband:
                    calibrationInProgress.Broadband.Set(levelHL, channel, rms);
                    break;
                default:
                    throw new ArgumentException($"Unexpected CalibrationSet: {calibrationSet}", nameof(calibrationSet));
            }
        }

        public static void PushOscillatorCalibrationValue(double levelHL, double frequency, AudioChannel channel, double attenuation)
        {
            calibrationInProgress.Oscillator.FindOrAdd(frequency).Set(levelHL, channel, attenuation);
        }

        /// <summary>Makes the calibration in progress the custom calibration, dated now, and saves it.</summary>
        public static void FinalizeCalibrationResults()
        {
            if (calibrationInProgress == null)
                return;
            calibrationInProgress.CalibrationDate = DateTime.Now;
            Directory.CreateDirectory(Path.GetDirectoryName(CalibrationFile));
            File.WriteAllText(CalibrationFile, JsonSerializer.Serialize(calibrationInProgress, jsonOptions));
            customCalibration = calibrationInProgress;
            loadedFrom = CalibrationFile;
            calibrationInProgress = null;
        }

        public static void DropCalibrationResults(Source source)
        {
            if (source == Source.Pod)
                calibrationInProgress = null;
        }

        public static bool HasCalibrationProfile() => StoredCalibration != null;

        public static CalibrationProfile GetCustomCalibration() => StoredCalibration;

        #endregion

        #region Levels

        private static RETSPL GetRETSPL(Source source) => RETSPLManager.GetRETSPL(GetProfile(source)?.Transducer);

        /// <summary>The level in dB SPL of levelHL at that frequency on the source's transducer; NaN without one.</summary>
        public static double GetLevelSPL(Source source, double frequency, double levelHL) =>
            levelHL + (GetRETSPL(source)?.GetRETSPL(frequency) ?? double.NaN);

        public static double GetLevelHL(Source source, double frequency, double levelSPL) =>
            levelSPL - (GetRETSPL(source)?.GetRETSPL(frequency) ?? double.NaN);

        /// <summary>
        /// The RMS for levelHL, moved from the nearest calibrated level of that set, frequency and ear
        /// by the level difference; NaN where nothing is calibrated.
        /// </summary>
        public static double EstimateRMS(Source source, CalibrationSet calibrationSet, double frequency, double levelHL, AudioChannel channel)
        {
            CalibrationProfile profile = GetProfile(source);
            LevelCollection levels;
            switch (calibrationSet)
            {
                case CalibrationSet.Tone: levels = profile?.PureTone.Find(frequency); break;
                case CalibrationSet.Narrowband: levels = profile?.Narrowband.Find(frequency); break;
                case CalibrationSet.Broadband: levels = profile?.Broadband; break;
                default: return double.NaN;
            }
            LevelCollection.LevelPoint nearest = levels?.Nearest(levelHL, channel);
            if (nearest == null)
                return double.NaN;
            return nearest.Get(channel) * Math.Pow(10.0, (levelHL - nearest.LevelHL) / 20.0);
        }

        /// <summary>The Pod attenuation for levelHL: the nearest calibrated one less the level difference.</summary>
        public static double EstimateOscillatorAttenuation(Source source, double frequency, double levelHL, AudioChannel channel)
        {
            LevelCollection.LevelPoint nearest = GetProfile(source)?.Oscillator.Find(frequency)?.Nearest(levelHL, channel);
            if (nearest == null)
                return double.NaN;
            return nearest.Get(channel) - (levelHL - nearest.LevelHL);
        }

        public static double GetOscillatorAttenuation(double levelHL, double frequency, AudioChannel channel, Source source) =>
            EstimateOscillatorAttenuation(source, frequency, levelHL, channel);

        #endregion

        #region Validation

        public static void InitiateValidation(RETSPL retspl)
        {
            validationInProgress = new ValidationResults();
        }

        public static void PushValidationValue(double levelHL, CalibrationSet calibrationSet, double frequency, AudioChannel channel,
            double expectedRMS, double measuredLevelHL)
        {
            switch (calibrationSet)
            {
                case CalibrationSet.Tone:
                    validationInProgress.PureTone.FindOrAdd(frequency).Set(levelHL, channel, measuredLevelHL);
                    break;
                case CalibrationSet.Narrowband:
                    validationInProgress.Narrowband.FindOrAdd(frequency).Set(levelHL, channel, measuredLevelHL);
                    break;
                case CalibrationSet.Broadband:
                    validationInProgress.Broadband.Set(levelHL, channel, measuredLevelHL);
                    break;
                default:
                    throw new ArgumentException($"Unexpected CalibrationSet: {calibrationSet}", nameof(calibrationSet));
            }
        }

        public static void PushOscillatorValidationValue(double levelHL, double frequency, AudioChannel channel,
            double expectedAttenuation, double measuredLevelHL)
        {
            validationInProgress.Oscillator.FindOrAdd(frequency).Set(levelHL, channel, measuredLevelHL);
        }

        public static ValidationResults FinalizeValidationResults()
        {
            ValidationResults results = validationInProgress ?? new ValidationResults();
            validationInProgress = null;
            return results;
        }

        public static void DropValidationResults() => validationInProgress = null;

        #endregion
    }
}
