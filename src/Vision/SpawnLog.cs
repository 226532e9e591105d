/*
 * Writes one pipe-delimited line for each spawned distractor through the base logger's PushLine.
 * The app, user, study, battery and run settings are read once, when the log is built, and handed
 * to the base. ConstructColumnMapping gives two column lists keyed by a line's first value, and
 * each Log method pushes its values in the order of its key's list.
 */
using BGC.IO.Logging;
using LightJson;

namespace Vision
{
    /// <summary>
    /// Pipe-delimited log of spawned distractors; the first value of a line, Noise or Shape, picks
    /// its column list.
    /// </summary>
    public class SpawnLog : Logger
    {
        public override string Name { get; }

        public SpawnLog(string name) : base(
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
        }

        protected override JsonObject ConstructColumnMapping()
        {
            return new JsonObject()
            {
                { "Noise", new JsonArray { "Type", "Id", "Block", "Trial", "X", "Y", "SpatialFrequency", "Contrast" } },
                { "Shape", new JsonArray { "Type", "Id", "Block", "Trial", "X", "Y", "Contrast", "Orientation", "PositivePolarity", "ShapeNum" } }
            };
        }

        protected override JsonObject ConstructValueMapping() => new JsonObject();

        public void LogSpawnedNoise(int id, int block, int trial, float x, float y, float spatialFrequency, float contrast)
        {
            // Values follow the Noise column list, with spatial frequency before contrast.
            PushLine("Noise", id, block, trial, x, y, spatialFrequency, contrast);
        }

        public void LogSpawnedShape(int id, int block, int trial, float x, float y, float contrast, float orientation,
            bool positivePolarity, int shapeNum)
        {
            // Values follow the Shape column list, with contrast before orientation; changing the
            // order on either side mislabels columns.
            PushLine("Shape", id, block, trial, x, y, contrast, orientation, positivePolarity, shapeNum);
        }
    }
}
