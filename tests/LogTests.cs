/*
 * Tests for the pipe-separated task logs. The first line of each file is a JSON header whose
 * ColumnMapping names the fields for each line tag. Columns reads one tag's names from it, so each
 * data line can be zipped into a dictionary keyed by column name.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using GUW;
using LightJson;
using PL;
using Stimuli.PL;
using Xunit;

public class LogTests
{
    /// <summary>
    /// Parses the header line as JSON and returns the array under ColumnMapping[tag] as strings, in
    /// column order.
    /// </summary>
    private static string[] Columns(string header, string tag) =>
        JsonDocument.Parse(header).RootElement.GetProperty("ColumnMapping").GetProperty(tag).EnumerateArray().Select(e => e.GetString()).ToArray();

    [Fact]
    public void BatteryLinesLandUnderTheirTagsInColumnOrder()
    {
        TestData.UseNewFolder();
        // The element number set here is stamped into every battery line; it appears as Element 7
        // in the NBack line.
        BGC.Study.ProtocolManager.ElementNumber = 7;
        var log = new BatteryLog();
        log.LogAssessment(2, "Span", 1.5, 3.5, new JsonArray { 0.25 }, 0.5f, null, null);
        log.LogWordListMultipleChoice(1, 42.5, 102.5, 7, 10, new JsonObject(), new JsonArray());
        log.LogNearTransferStim(3, 5, 6, 40, 30, 6, 4, NearTransferSet.Shapes);

        string[] lines = File.ReadAllLines(log.FilePath);
        // One header line plus one line for each of the three calls.
        Assert.Equal(4, lines.Length);
        var assessment = Columns(lines[0], "LocalAssessment").Zip(lines[1].Split('|')).ToDictionary(p => p.First, p => p.Second);
        Assert.Equal("LocalAssessment", assessment["StageType"]);
        // The JsonArray is written in its JSON form, and each null context argument is written as
        // an empty object "{}".
        Assert.Equal("[0.25]", assessment["Thresholds"]);
        Assert.Equal("{}", assessment["ScriptContext"]);
        Assert.Equal("{}", assessment["AdditionalData"]);

        var choice = Columns(lines[0], "WordListMultipleChoice").Zip(lines[2].Split('|')).ToDictionary(p => p.First, p => p.Second);
        // Duration is derived from the two times, 102.5 − 42.5 = 60, and the percentage correct is
        // 7 / 10 = 0.7.
        Assert.Equal("60", choice["Duration"]);
        Assert.Equal("0.7", choice["PercentCorrect"]);

        var nBack = Columns(lines[0], "NBack").Zip(lines[3].Split('|')).ToDictionary(p => p.First, p => p.Second);
        // LogNearTransferStim writes under the NBack tag. Its arguments (3, 5, 6, 40, 30, 6, 4)
        // map to Block 3, CurrentNLevel 5, HighestNLevel 6, Trials 40, Hits 30, Misses 6 and
        // FalseAlarms 4, as this lookup checks.
        Assert.Equal(new[] { "NBack", "7", "3", "40", "30", "6", "4", "5", "6", "Shapes" },
            new[] { "StageType", "Element", "Block", "Trials", "Hits", "Misses", "FalseAlarms", "CurrentNLevel", "HighestNLevel", "NearTransferStimulusSet" }.Select(c => nBack[c]));
    }

    [Fact]
    public void PLLogWritesItsHeaderThenOneLinePerTrial()
    {
        TestData.UseNewFolder();
        var assessment = new PLAssessmentInfo { Name = "Crowding", TaskType = PLTaskType.YesNoTask };
        var log = new YesNoTaskLog("YesNo", assessment, new JsonObject { { "Session", 2 } });
        log.LogYesNoTrial(1, true, false, false, 4, 0.5, 0.1, 0, 0, 4, 0.5, 3, 0, 90, 0, 0, 0.5, 0.2, 0.8, 0.3, new JsonObject { { "Step", 1 } });

        string[] lines = File.ReadAllLines(log.FilePath);
        JsonElement header = JsonDocument.Parse(lines[0]).RootElement;
        Assert.Equal("Yes/No Task", header.GetProperty("TaskType").GetString());
        Assert.Equal("Crowding", header.GetProperty("Assessment").GetProperty("Name").GetString());
        Assert.Equal(2, header.GetProperty("ScriptContext").GetProperty("Session").GetInt32());
        // Distance 60 and DPI 96 are in the header even though the test never sets them.
        Assert.Equal(60, header.GetProperty("Distance").GetDouble());
        Assert.Equal(96, header.GetProperty("DPI").GetDouble());
        Assert.Equal(21, Columns(lines[0], "default").Length);
        // All 21 trial arguments are written in call order, with booleans as True/False and the
        // context object as compact JSON.
        Assert.Equal("1|True|False|False|4|0.5|0.1|0|0|4|0.5|3|0|90|0|0|0.5|0.2|0.8|0.3|{\"Step\":1}", lines[1]);
    }
}
