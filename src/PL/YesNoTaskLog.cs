/*
 * Writes one line per yes/no-task trial through the Logger base class. The header carries the task
 * type, the serialized assessment, the script context and the active visual calibration. Each row
 * records the target grating and a pair of flankers, named A and B, with their own frequency,
 * contrast, separation, orientations and phases. The twenty-one columns from
 * ConstructColumnMapping match, by position, the twenty-one values that LogYesNoTrial passes to
 * PushLine.
 */
using BGC.IO.Logging;
using Stimuli.PL;
using System;

namespace PL
{
    public class YesNoTaskLog : Logger
    {
        public override string Name { get; }

        /// <summary>
        /// Holds the result of Serialize at construction rather than the PLAssessmentInfo itself.
        /// </summary>
        private readonly LightJson.JsonObject assessment;
        private readonly LightJson.JsonObject scriptContext;

        public YesNoTaskLog(string name, PLAssessmentInfo assessment, LightJson.JsonObject scriptContext) : base(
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

            // Twenty-one columns. Target and Response hold booleans here, not positions. The seven
            // Flanker columns sit between Phase and FixationTime, and LogYesNoTrial pushes its
            // flanker arguments in that same slot and order, so A/B pairs must not be swapped in
            // one place only.
            var defaultColumns = new LightJson.JsonArray()
            {
                "Trial",
                "Target",
                "Response",
                "Correct",
                "SpatialFrequency",
                "Contrast",
                "Noise",
                "Dither",
                "Phase",
                "FlankerSpatialFrequency",
                "FlankerContrast",
                "FlankerSeparation",
                "FlankerAOrientation",
                "FlankerBOrientation",
                "FlankerAPhase",
                "FlankerBPhase",
                "FixationTime",
                "PresentationTime",
                "ResponseTime",
                "FeedbackTime",
                "Parameters"
            };

            columnMapping.Add("default", defaultColumns);

            return columnMapping;
        }

        /// <summary>
        /// No column values are remapped.
        /// </summary>
        protected override LightJson.JsonObject ConstructValueMapping() => new LightJson.JsonObject();

        protected override LightJson.JsonObject ConstructAdditionalHeaders()
        {
            // Distance is Item1 and DPI is Item2, each from its own call to GetActiveValues.
            return new LightJson.JsonObject()
            {
                { "TaskType", PLTaskType.YesNoTask.ToPresentationName() },
                { "Assessment", assessment },
                { "ScriptContext", scriptContext },
                { "Distance", VisualCalibration.GetActiveValues().Item1 },
                { "DPI", VisualCalibration.GetActiveValues().Item2 }
            };
        }

        public void LogYesNoTrial(
            int trial,
            bool target,
            bool response,
            bool responseCorrect,
            double spatialFrequency,
            double contrast,
            double noise,
            double dither,
            double phase,
            double flankerSpatialFrequency,
            double flankerContrast,
            double flankerSeparation,
            double flankerAOrientation,
            double flankerBOrientation,
            double flankerAPhase,
            double flankerBPhase,
            double fixationTime,
            double presentationTime,
            double responseTime,
            double feedbackTime,
            LightJson.JsonObject parameters)
        {
            // Values go out in column order: trial, the two booleans and correctness, then the
            // target grating, the flankers, the four times and the parameters object converted by
            // JsonValueToString.
            PushLine(
                trial,
                target,
                response,
                responseCorrect,
                spatialFrequency,
                contrast,
                noise,
                dither,
                phase,
                flankerSpatialFrequency,
                flankerContrast,
                flankerSeparation,
                flankerAOrientation,
                flankerBOrientation,
                flankerAPhase,
                flankerBPhase,
                fixationTime,
                presentationTime,
                responseTime,
                feedbackTime,
                JsonValueToString(parameters));
        }
    }
}
