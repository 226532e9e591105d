/*
 * Writes sample entries into each battery and perceptual-learning log type and echoes every
 * resulting file, so the written formats can be read on the console. One BatteryLog takes one
 * entry of each assessment kind. Then one log per PLTaskType takes a single trial, built from
 * shared parameters and context objects. Print reads the whole file back from the logger's
 * FilePath, so each log is printed only after its entries have been written.
 */
using System;
using System.IO;
using BGC.IO.Logging;
using Cognitive.CorsiBlocks;
using GUW;
using LightJson;
using PL;
using Stimuli.Assessments;
using Stimuli.PL;

public static partial class Program
{
    private static void LogsJob()
    {
        // A global setting, assigned before the first log is created; it stays 4 for every log in
        // this job.
        BGC.Study.ProtocolManager.ElementNumber = 4;
        var battery = new BatteryLog();
        battery.LogAssessment(1, "Digit Span", 10.0, 72.5, new JsonArray { 3.5, 4.0 }, 0.8f, null, new JsonObject { { "Blocks", 2 } });
        battery.LogWordListMultipleChoice(1, 42.5, 102.5, 7, 10, new JsonObject { { "List", "A" } }, new JsonArray { "apple", "river" });
        battery.LogPasatPlus(PasatPlusEngine.CueType.Auditory, PasatPlusEngine.ResponseType.Touch, 60, 50, 8, 2, 110.0, 290.0);
        battery.LogNearTransferStim(2, 3, 4, 40, 30, 6, 4, NearTransferSet.Letters);
        battery.LogCorsiBlock(1, CorsiStimulusType.Blocks, 6, 5, 20, 4, 1, 2, 30, 5, 3, 1, 0, CorsiTask.Forward, 300.0, 420.0, 0.8f);
        Print(battery);

        var parameters = new JsonObject { { "Staircase", "3-down-1-up" } };
        var context = new JsonObject { { "Session", 1 } };
        // Local helper. For example, PLTaskType.ABTask yields the Name "ABTask Threshold" with the
        // default empty Parameters.
        PLAssessmentInfo Info(PLTaskType taskType) => new PLAssessmentInfo { Name = taskType + " Threshold", TaskType = taskType };

        // The first argument names the log. All five PL logs share the same parameters and context
        // instances.
        var ab = new ABTaskLog("ABTaskLog", Info(PLTaskType.ABTask), context);
        ab.LogABTrial(1, 0, 0, true, 4.0, 0.5, 0.1, 0.0, 90.0, 0.5, 0.2, 0.8, 0.3, parameters);
        Print(ab);
        var landoltC = new LandoltCTaskLog("LandoltCTaskLog", Info(PLTaskType.LandoltCTask), context);
        landoltC.LogLandoltCTrial(1, 2, 2, true, 1.5, 0.9, 0.0, 90.0, 0.5, 0.2, 0.8, 0.3, parameters);
        Print(landoltC);
        var periphery = new PeripheryTaskLog("PeripheryTaskLog", Info(PLTaskType.PeripheryTask), context);
        periphery.LogPeripheryTrial(1, 3, 1, 1, true, 4.0, 0.5, 0.1, 0.0, 0.0, 45.0, 0.5, 0.1, 0.2, 0.3, 0.2, 0.8, 0.3, parameters);
        Print(periphery);
        var tl = new TLTaskLog("TLTaskLog", Info(PLTaskType.TLTask), context);
        tl.LogTLTrial(1, 2, 2, 2, true, 0.5, 0.2, 0.3, 0.4, 0.5, 0.8, 0.3, new JsonArray { "T", "L", "L" }, parameters);
        Print(tl);
        var yesNo = new YesNoTaskLog("YesNoTaskLog", Info(PLTaskType.YesNoTask), context);
        yesNo.LogYesNoTrial(1, true, false, false, 4.0, 0.5, 0.1, 0.0, 0.0, 4.0, 0.5, 3.0, 0.0, 90.0, 0.0, 0.0, 0.5, 0.2, 0.8, 0.3, parameters);
        Print(yesNo);
    }

    /// <summary>
    /// Each file is printed after a header line made of "== " and its path.
    /// </summary>
    private static void Print(Logger logger)
    {
        Console.WriteLine($"== {logger.FilePath}");
        Console.WriteLine(File.ReadAllText(logger.FilePath));
    }
}
