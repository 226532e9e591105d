/*
 * Holds a PL assessment's name, task type and parameters, and serializes them into one JSON object
 * with the task type written as its enum name.
 */
using LightJson;

namespace Stimuli.PL
{
    /// <summary>
    /// Describes one perceptual-learning assessment: its name, task and parameters.
    /// </summary>
    public class PLAssessmentInfo
    {
        public string Name { get; set; } = "";
        public PLTaskType TaskType { get; set; }
        /// <summary>
        /// The defaults mean a fresh instance serializes an empty Name and an empty Parameters
        /// object rather than nulls.
        /// </summary>
        public JsonObject Parameters { get; set; } = new JsonObject();

        public JsonObject Serialize()
        {
            return new JsonObject()
            {
                { "Name", Name },
                { "TaskType", TaskType.ToString() },
                { "Parameters", Parameters }
            };
        }
    }
}
