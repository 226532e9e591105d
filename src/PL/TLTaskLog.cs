/*
 * Writes one line per TL-task trial through the Logger base class, with a header made of the task
 * type, the serialized assessment, the script context and the active distance and DPI. Unlike the
 * other PL logs, each row records no stimulus parameters of its own. Instead it carries a JSON
 * array of stimuli alongside the parameters object. ConstructColumnMapping and LogTLTrial must
 * keep the same column order.
 */
using BGC.IO.Logging;
using Stimuli.PL;
using System;

namespace PL
{
    public class TLTaskLog : Logger
    {
        public override string Name { get; }

        /// <summary>
        /// Taken from Serialize at construction, so the header reflects the assessment at that
        /// moment.
        /// </summary>
        private readonly LightJson.JsonObject assessment;
        private readonly LightJson.JsonObject scriptContext;

        public TLTaskLog(string name, PLAssessmentInfo assessment, LightJson.JsonObject scriptContext) : base(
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

            // Fourteen columns. Stimuli and Parameters are the last two and both hold JSON text.
            // The timing columns follow the trial phases as fixation, presentation, hidden, mask,
            // mask hidden, response and feedback, matching the argument order of LogTLTrial.
            var defaultColumns = new LightJson.JsonArray()
            {
                "Trial",
                "TargetPosition",
                "TargetResponse",
                "Response",
                "Correct",
                "FixationTime",
                "PresentationTime",
                "HiddenTime",
                "MaskTime",
                "MaskHiddenTime",
                "ResponseTime",
                "FeedbackTime",
                "Stimuli",
                "Parameters"
            };

            columnMapping.Add("default", defaultColumns);

            return columnMapping;
        }

        /// <summary>
        /// No value mapping is supplied.
        /// </summary>
        protected override LightJson.JsonObject ConstructValueMapping() => new LightJson.JsonObject();

        protected override LightJson.JsonObject ConstructAdditionalHeaders()
        {
            // Distance and DPI come from separate GetActiveValues calls, as Item1 and Item2.
            return new LightJson.JsonObject()
            {
                { "TaskType", PLTaskType.TLTask.ToPresentationName() },
                { "Assessment", assessment },
                { "ScriptContext", scriptContext },
                { "Distance", VisualCalibration.GetActiveValues().Item1 },
                { "DPI", VisualCalibration.GetActiveValues().Item2 }
            };
        }

        public void LogTLTrial(
            int trial,
            int targetPosition,
            int targetResponse,
            int response,
            bool responseCorrect,
            double fixationTime,
            double presentationTime,
            double hiddenTime,
            double maskTime,
            double maskHiddenTime,
            double responseTime,
            double feedbackTime,
            LightJson.JsonArray stimuli,
            LightJson.JsonObject parameters)
        {
            // The stimuli array and the parameters object each go through JsonValueToString, so
            // the last two fields of the line are JSON text. All other values are pushed as given,
            // in column order.
            PushLine(
                trial,
                targetPosition,
                targetResponse,
                response,
                responseCorrect,
                fixationTime,
                presentationTime,
                hiddenTime,
                maskTime,
                maskHiddenTime,
                responseTime,
                feedbackTime,
                JsonValueToString(stimuli),
                JsonValueToString(parameters));
        }
    }
}
