/*
 * Writes one line per periphery-task trial through the Logger base class. The header carries the
 * task type, the serialized assessment, the script context and the calibration's distance and DPI.
 * Compared with the other PL logs, each row adds a target position, target and response
 * orientations, and cue and hidden-phase timings. ConstructColumnMapping and LogPeripheryTrial
 * share one positional order, so a change to one must be copied to the other.
 */
using BGC.IO.Logging;
using Stimuli.PL;
using System;

namespace PL
{
    public class PeripheryTaskLog : Logger
    {
        public override string Name { get; }

        /// <summary>
        /// Serialized once in the constructor and reused every time the header is built.
        /// </summary>
        private readonly LightJson.JsonObject assessment;
        private readonly LightJson.JsonObject scriptContext;

        public PeripheryTaskLog(string name, PLAssessmentInfo assessment, LightJson.JsonObject scriptContext) : base(
            ApplicationData.Name,
            ApplicationData.Version,
            BGC.Users.PlayerData.LoggingName,
            Study.BGCScience.Organization,
            Study.BGCScience.Study,
            SettingsMenu.BatteryNumber,
            new[] { SettingsMenu.RunNumber },
            Study.BGCScience.PushLogs,
            "|")
        {
            Name = name;
            this.assessment = assessment.Serialize();
            this.scriptContext = scriptContext;
        }

        protected override LightJson.JsonObject ConstructColumnMapping()
        {
            var columnMapping = new LightJson.JsonObject();

            // Nineteen columns. TargetOrientation and ResponseOrientation are integer fields,
            // while Orientation is the double stimulus value. The timing columns run from
            // FixationTime through CueTime, CueHiddenTime, FixationHiddenTime, PresentationTime
            // and ResponseTime to FeedbackTime, and LogPeripheryTrial pushes its times in that
            // same sequence.
            var defaultColumns = new LightJson.JsonArray()
            {
                "Trial",
                "TargetPosition",
                "TargetOrientation",
                "ResponseOrientation",
                "Correct",
                "SpatialFrequency",
                "Contrast",
                "Noise",
                "Dither",
                "Phase",
                "Orientation",
                "FixationTime",
                "CueTime",
                "CueHiddenTime",
                "FixationHiddenTime",
                "PresentationTime",
                "ResponseTime",
                "FeedbackTime",
                "Parameters"
            };

            columnMapping.Add("default", defaultColumns);

            return columnMapping;
        }

        /// <summary>
        /// Empty, so no column values are mapped.
        /// </summary>
        protected override LightJson.JsonObject ConstructValueMapping() => new LightJson.JsonObject();

        protected override LightJson.JsonObject ConstructAdditionalHeaders()
        {
            // Each header build reads the visual calibration twice, taking Item1 as Distance and
            // Item2 as DPI.
            return new LightJson.JsonObject()
            {
                { "TaskType", PLTaskType.PeripheryTask.ToPresentationName() },
                { "Assessment", assessment },
                { "ScriptContext", scriptContext },
                { "Distance", VisualCalibration.GetActiveValues().Item1 },
                { "DPI", VisualCalibration.GetActiveValues().Item2 }
            };
        }

        public void LogPeripheryTrial(
            int trial,
            int targetPosition,
            int targetOrientation,
            int responseOrientation,
            bool responseCorrect,
            double spatialFrequency,
            double contrast,
            double noise,
            double dither,
            double phase,
            double orientation,
            double fixationTime,
            double cueTime,
            double cueHiddenTime,
            double fixationHiddenTime,
            double presentationTime,
            double responseTime,
            double feedbackTime,
            LightJson.JsonObject parameters)
        {
            // The nineteen values match the nineteen columns position by position. Only parameters
            // needs converting, through JsonValueToString, before the push.
            PushLine(
                trial,
                targetPosition,
                targetOrientation,
                responseOrientation,
                responseCorrect,
                spatialFrequency,
                contrast,
                noise,
                dither,
                phase,
                orientation,
                fixationTime,
                cueTime,
                cueHiddenTime,
                fixationHiddenTime,
                presentationTime,
                responseTime,
                feedbackTime,
                JsonValueToString(parameters));
        }
    }
}
