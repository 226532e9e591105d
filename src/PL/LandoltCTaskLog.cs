/*
 * Writes one line per Landolt C trial through the Logger base class. The header adds the task
 * type, the serialized assessment, the script context and the active viewing distance and DPI. The
 * constructor passes the application, user, study, battery and run identifiers to the base.
 * LogLandoltCTrial pushes its values in exactly the order that ConstructColumnMapping declares,
 * and that shared order is what lines each value up with its column.
 */
using BGC.IO.Logging;
using Stimuli.PL;
using System;

namespace PL
{
    public class LandoltCTaskLog : Logger
    {
        public override string Name { get; }

        /// <summary>
        /// Captured once in the constructor from Serialize; later changes to the PLAssessmentInfo
        /// are not re-serialized by this class.
        /// </summary>
        private readonly LightJson.JsonObject assessment;
        private readonly LightJson.JsonObject scriptContext;

        public LandoltCTaskLog(string name, PLAssessmentInfo assessment, LightJson.JsonObject scriptContext) : base(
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

            // Thirteen columns that pair by position with the thirteen values in LogLandoltCTrial.
            // Size, Color and Orientation replace the grating columns used by the AB log.
            var defaultColumns = new LightJson.JsonArray()
            {
                "Trial",
                "Target",
                "Response",
                "Correct",
                "Size",
                "Contrast",
                "Color",
                "Orientation",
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
        /// No value mapping is supplied for any column.
        /// </summary>
        protected override LightJson.JsonObject ConstructValueMapping() => new LightJson.JsonObject();

        protected override LightJson.JsonObject ConstructAdditionalHeaders()
        {
            // Distance and DPI come from two separate GetActiveValues calls, taking Item1 and
            // Item2 respectively.
            return new LightJson.JsonObject()
            {
                { "TaskType", PLTaskType.LandoltCTask.ToPresentationName() },
                { "Assessment", assessment },
                { "ScriptContext", scriptContext },
                { "Distance", VisualCalibration.GetActiveValues().Item1 },
                { "DPI", VisualCalibration.GetActiveValues().Item2 }
            };
        }

        public void LogLandoltCTrial(
            int trial,
            int target,
            int responsePosition,
            bool responseCorrect,
            double size,
            double contrast,
            double color,
            double orientation,
            double fixationTime,
            double presentationTime,
            double responseTime,
            double feedbackTime,
            LightJson.JsonObject parameters)
        {
            // Arguments follow the column order one for one, with responsePosition going into
            // Response. The parameters object is converted to text by JsonValueToString.
            PushLine(
                trial,
                target,
                responsePosition,
                responseCorrect,
                size,
                contrast,
                color,
                orientation,
                fixationTime,
                presentationTime,
                responseTime,
                feedbackTime,
                JsonValueToString(parameters));
        }
    }
}
