/*
 * Writes one line per AB-task trial through the Logger base class. The header also carries the
 * task type, the assessment, the script context and the active visual calibration. The constructor
 * passes the application, user, study, battery and run identifiers to the base and keeps the
 * serialized assessment and the context for the header. ConstructColumnMapping fixes the column
 * order, and LogABTrial hands its values to PushLine in that same order, so the two must always
 * change together.
 */
using BGC.IO.Logging;
using Stimuli.PL;
using System;

namespace PL
{
    public class ABTaskLog : Logger
    {
        /// <summary>
        /// Set once from the constructor argument and never changed afterwards.
        /// </summary>
        public override string Name { get; }

        private readonly LightJson.JsonObject assessment;
        private readonly LightJson.JsonObject scriptContext;

        public ABTaskLog(string name, PLAssessmentInfo assessment, LightJson.JsonObject scriptContext) : base(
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
            // Holds the JsonObject that Serialize returns at construction, so the header shows the
            // assessment as it was when this log was created.
            this.assessment = assessment.Serialize();
            this.scriptContext = scriptContext;
        }

        protected override LightJson.JsonObject ConstructColumnMapping()
        {
            var columnMapping = new LightJson.JsonObject();

            // Fourteen columns. The Nth name here labels the Nth value that LogABTrial pushes, so
            // reordering, adding or removing a column needs the same edit in LogABTrial.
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
        /// An empty object, so no values are remapped for any column.
        /// </summary>
        protected override LightJson.JsonObject ConstructValueMapping() => new LightJson.JsonObject();

        protected override LightJson.JsonObject ConstructAdditionalHeaders()
        {
            // GetActiveValues is called once per entry: Distance is Item1 of the first read and
            // DPI is Item2 of the second.
            return new LightJson.JsonObject()
            {
                { "TaskType", PLTaskType.ABTask.ToPresentationName() },
                { "Assessment", assessment },
                { "ScriptContext", scriptContext },
                { "Distance", VisualCalibration.GetActiveValues().Item1 },
                { "DPI", VisualCalibration.GetActiveValues().Item2 }
            };
        }

        public void LogABTrial(
            int trial,
            int target,
            int responsePosition,
            bool responseCorrect,
            double spatialFrequency,
            double contrast,
            double noise,
            double dither,
            double phase,
            double fixationTime,
            double presentationTime,
            double responseTime,
            double feedbackTime,
            LightJson.JsonObject parameters)
        {
            // The Response column receives responsePosition. Parameters is the only JSON value
            // here and is turned into text by JsonValueToString before the push.
            PushLine(
                trial,
                target,
                responsePosition,
                responseCorrect,
                spatialFrequency,
                contrast,
                noise,
                dither,
                phase,
                fixationTime,
                presentationTime,
                responseTime,
                feedbackTime,
                JsonValueToString(parameters));
        }
    }
}
