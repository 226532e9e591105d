/*
 * Defines a battery logger that declares an ordered list of column names for each stage type a
 * session can produce, with one method per stage type that writes a row. ConstructColumnMapping
 * builds the table from stage-type keys to column lists. Each Log method calls PushLine with its
 * key first, then its values in the same order as that entry's remaining columns, so a method's
 * key string and argument order must stay in step with the mapping. Structured inputs such as
 * parameters, thresholds or summaries are turned into strings with JsonValueToString, while
 * counts, times and volumes are passed as they are. Three row types take their element number from
 * ProtocolManager.ElementNumber instead of a run argument.
 */
using System;
using LightJson;
using BGC.Study;
using BGC.IO.Logging;
using Stimuli.PL;
using Cognitive.CorsiBlocks;
using GUW;
using Stimuli.Assessments;

/// <summary>
/// Overrides Name, ConstructColumnMapping and ConstructValueMapping from Logger and adds one typed
/// helper per stage type on top of PushLine; how rows are stored or sent is left to the base class.
/// </summary>
public class BatteryLog : Logger
{
	/// <summary>
	/// Fixed identifier for this logger; it does not change with the study, the user or the
	/// battery.
	/// </summary>
	public override string Name { get { return "BatteryLog"; } }

	/// <summary>
	/// Every base-constructor argument is read from static settings once, when the instance is
	/// built, so a later change to a value such as SettingsMenu.BatteryNumber does not reach an
	/// existing BatteryLog. The seventh argument is passed as null and the last as the literal "|".
	/// </summary>
	public BatteryLog()
		: base(ApplicationData.Name, ApplicationData.Version, BGC.Users.PlayerData.LoggingName, Study.BGCScience.Organization, 
			Study.BGCScience.Study, SettingsMenu.BatteryNumber, null, Study.BGCScience.PushLogs, "|"){}

	/// <summary>
	/// Builds a fresh mapping on each call. Every entry starts with "StageType", which the key
	/// passed first to PushLine fills. Most entries continue with "Run", but LetterNumber and NBack
	/// use "Element", and PasatPlus uses lower-case "element". Adding a stage means adding an entry
	/// here and a Log method whose key and argument order match it exactly.
	/// </summary>
	protected override JsonObject ConstructColumnMapping()
	{
		JsonObject result = new JsonObject();
		// LocalAssessment and PLAssessment differ only by the TaskType column after Name.
		// Controlled also has TaskType but no EndSystemVolume column.
		result.Add ("LocalAssessment", new JsonArray
			{"StageType", "Run", "Name", "StartTime", "EndTime", "Thresholds", "EndSystemVolume", "ScriptContext", "AdditionalData"});
		result.Add ("PLAssessment", new JsonArray
			{"StageType", "Run", "Name", "TaskType", "StartTime", "EndTime", "Thresholds", "EndSystemVolume", "ScriptContext", "AdditionalData"});
		result.Add ("Controlled", new JsonArray
			{"StageType", "Run", "Name", "TaskType", "StartTime", "EndTime", "Thresholds", "ScriptContext", "AdditionalData"});
		result.Add ("Break", new JsonArray
			{"StageType", "Run", "Name", "StartTime", "EndTime", "EndSystemVolume"});
		result.Add ("Input", new JsonArray
				{"StageType", "Run", "Name", "StartTime", "EndTime", "Input"});
		result.Add ("Survey", new JsonArray
				{"StageType", "Run", "Name", "Question", "LowerBound", "UpperBound", "Response", "StartTime", "EndTime"});
		result.Add ("Script", new JsonArray
				{"StageType", "Run", "Name", "Time"});
		result.Add ("Report", new JsonArray
				{"StageType", "Run", "Name", "StartTime", "EndTime", "Reports"});
		result.Add ("Instructions", new JsonArray
				{"StageType", "Run", "Name", "StartTime", "EndTime"});
		result.Add ("AssessmentNotFound", new JsonArray
			{"StageType", "Run", "Name", "Time"});
		result.Add ("Visualization", new JsonArray
				{"StageType", "Run", "Name", "StartTime", "EndTime"});
		// MatrixReasoning and DogsAndMonkeys share hit, miss and no-response counts; only
		// MatrixReasoning has a ProblemSet column after Run.
		result.Add ("MatrixReasoning", new JsonArray
				{"StageType", "Run", "ProblemSet", "Hits", "Misses", "NoResponses", "StartTime", "EndTime", "EndSystemVolume"});
		result.Add ("DogsAndMonkeys", new JsonArray
				{"StageType", "Run", "Hits", "Misses", "NoResponses", "StartTime", "EndTime", "EndSystemVolume"});
		// CorsiBlocks has 18 columns. LogCorsiBlock passes exactly 17 values after the key in this
		// order, so reordering either side shifts every later value into the wrong column.
		result.Add ("CorsiBlocks", new JsonArray
			{"StageType", "Run","StimulusType","LongestForwardSequenceLength", "LongestReverseSequenceLength", "TotalHits", "TotalMisses",
				"TotalNoResponse", "ImperfectTrials", "CorrectResponsesCorrectSpot",
				"CorrectResponsesWrongSpot", "DistractorHits", "DistractorMisses", 
				"DistractorNoResponse", "CorsiTask", "StartTime", "EndTime", "EndSystemVolume"});
		result.Add ("TrailMakingInstructions", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters"});
		result.Add ("TrailMakingDemonstration", new JsonArray
				{"StageType", "Run", "StartTime", "DemoEndTime", "EndTime", "Parameters", "CircleInfo"});
		result.Add ("TrailMakingTask", new JsonArray
				{"StageType", "Run", "StartTime", "StartDrawTime", "EndDrawTime", "EndTime", "Parameters",
					"Summary", "FinalSummary"});
		result.Add ("WordListInstructions", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters" });
		result.Add ("WordListShowWords", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "WordList" });
		// The Recording key is written by LogWordListRecall, not by a method named after it.
		result.Add ("Recording", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "Summary" });
		result.Add ("WordListRecognition", new JsonArray
				{ "StageType", "Run", "StartTime", "FirstAnswerTime", "LastAnswerTime", "EndTime", "Parameters", "Summary" });
		// VerbalQuestion rows are written by LogWordListPlayback.
		result.Add ("VerbalQuestion", new JsonArray
				{ "StageType", "Run", "StartTime", "RecordingStartTime", "RecordingEndTime", "EndTime", "RecordingName", "Parameters" });
		result.Add ("WordPairTraining", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "WordPairs" });
		result.Add ("WordPairRecall", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "Recordings" });
		result.Add ("ImagesRecall", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "Recordings" });
		// The caller does not pass Duration or PercentCorrect; LogWordListMultipleChoice derives
		// them from its other arguments.
		result.Add ("WordListMultipleChoice", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Duration", "NumCorrect", "NumAnswers", "PercentCorrect", "Parameters", "Answered" });
		result.Add ("DrawingInstructions", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters"});
		result.Add ("DrawingTask", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters","Drawings" });
		result.Add ("Questionnaire", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters", "Answers" });
		result.Add ("Avdat", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters", "EventLogName", "Results" });
		result.Add ("ReadingSpeed", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters", "EventLogName", "Duration", "WordCount", "WordsPerMinute" });
		// Cancellation rows are written by LogD2.
		result.Add ("Cancellation", new JsonArray
				{ "StageType", "Run", "StimSet", "Hits", "Misses", "FalseAlarms", "CorrectRejections", "TotalHitAccuracy", "StartTime",
					"EndTime", "ConcentrationPerformance", "TotalPerformance", "TotalPerfectRows", "Parameters", "EventLogName", "TrialLogName"} );
		// LetterNumber identifies the row by Element rather than Run, and LogLetterNumberSpan
		// fills that column from ProtocolManager.ElementNumber.
		result.Add ("LetterNumber", new JsonArray
				{"StageType", "Element", "Hit", "Miss", "StartingSequenceLength", "LongestPerfectSequence", "EndingSequenceLength", "ImperfectTrials",
					"CorrectResponsesCorrectSpot", "CorrectResponsesWrongSpot", "StimSet", "AverageLetterInputTime", "AverageNumberInputTime", "TrialSequences",
					"TrialResponses", "TrialReactionTimes", "StartTime",
					"EndTime"} );
		// Flanker and RuleSwitch each repeat five metrics (hits, misses, no responses, hit
		// accuracy, average reaction time) over five groups, giving 25 metric columns after
		// Parameters.
		result.Add ("Flanker", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters", 
					"CongruentHits", "CongruentMisses", "CongruentNoResponses", "CongruentHitAccuracy", "CongruentHitAverageReactionTime",
					"IncongruentHits", "IncongruentMisses", "IncongruentNoResponses", "IncongruentHitAccuracy", "IncongruentHitAverageReactionTime",
					"SwitchHits", "SwitchMisses", "SwitchNoResponses", "SwitchHitAccuracy", "SwitchHitAverageReactionTime",
					"NonSwitchHits", "NonSwitchMisses", "NonSwitchNoResponses", "NonSwitchHitAccuracy", "NonSwitchHitAverageReactionTime",
					"TotalHits", "TotalMisses", "TotalNoResponses", "TotalHitAccuracy", "TotalHitAverageReactionTime"} );
		// NBack puts Trials before the hit counts and CurrentNLevel after FalseAlarms, which is
		// not the parameter order of LogNearTransferStim.
		result.Add ("NBack", new JsonArray
				{"StageType", "Element", "Block", "Trials", "Hits", "Misses", "FalseAlarms", "CurrentNLevel", "HighestNLevel",
				"NearTransferStimulusSet"});
		result.Add ("RuleSwitch", new JsonArray
				{"StageType", "Run", "StartTime", "EndTime", "Parameters",
					"ColorHits", "ColorMisses", "ColorNoResponses", "ColorHitAccuracy", "ColorHitAverageReactionTime",
					"ShapeHits", "ShapeMisses", "ShapeNoResponses", "ShapeHitAccuracy", "ShapeHitAverageReactionTime",
					"SwitchHits", "SwitchMisses", "SwitchNoResponses", "SwitchHitAccuracy", "SwitchHitAverageReactionTime",
					"NonSwitchHits", "NonSwitchMisses", "NonSwitchNoResponses", "NonSwitchHitAccuracy", "NonSwitchHitAverageReactionTime",
					"TotalHits", "TotalMisses", "TotalNoResponses", "TotalHitAccuracy", "TotalHitAverageReactionTime"} );
		// PasatPlus has a front_end_name column, which LogPasatPlus fills with a fixed string
		// rather than a caller value.
		result.Add ("PasatPlus", new JsonArray
				{ "StageType", "element", "front_end_name", "CueType", "ResponseType", "TotalTrials", "Correct", "Incorrect", "NoResponse", "StartTime", 
					"EndTime" });
		result.Add ("GaborContour", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "Miss", "Bronze", "Silver", "Gold"});
		result.Add ("ER40", new JsonArray
				{ "StageType", "Run", "StartTime", "EndTime", "Parameters", "TotalHits", "TotalMisses", "TotalNoResponses", "TotalHitAccuracy", "TotalHitAverageReactionTime"});
		return result;
	}

	/// <summary>
	/// There is no run argument: the element column comes from the static
	/// ProtocolManager.ElementNumber at the moment of the call, and front_end_name is always the
	/// constant "Just Keep Summing". The two enum values are passed without ToString(), unlike the
	/// task type in LogPLAssessment.
	/// </summary>
	public void LogPasatPlus(PasatPlusEngine.CueType cueType, PasatPlusEngine.ResponseType responseType, int totalTrials, 
		int correct, int incorrect, int noResponse, double startTime, double endTime)
	{
		PushLine
			(
				"PasatPlus", BGC.Study.ProtocolManager.ElementNumber, "Just Keep Summing", cueType, responseType, totalTrials, correct, incorrect, noResponse, startTime, endTime
			);
	}

	/// <summary>
	/// A null scriptContext or additionalData is replaced by a new empty JsonObject before
	/// serialising, so those columns hold an empty object. Thresholds has no such fallback and is
	/// handed to JsonValueToString as given.
	/// </summary>
	public void LogAssessment(int run, string name, double startTime, double endTime, JsonArray thresholds, float volume,
	JsonObject scriptContext, JsonObject additionalData)
	{
		PushLine
			(
				"LocalAssessment", run, name, startTime, endTime, JsonValueToString(thresholds),	
				volume, JsonValueToString(scriptContext ?? new JsonObject()), 
				JsonValueToString(additionalData ?? new JsonObject())
			);
	}
	/// <summary>
	/// Same as LogAssessment, with the task type inserted after the name and converted with
	/// ToString(), so the column receives the enum member's name.
	/// </summary>
	public void LogPLAssessment(int run, string name, PLTaskType taskType, double startTime, double endTime, 
		JsonArray thresholds, float volume, JsonObject scriptContext, JsonObject additionalData)
	{
		PushLine
		(
			"PLAssessment", run, name, taskType.ToString(), startTime, endTime, JsonValueToString(thresholds),	
			volume, JsonValueToString(scriptContext ?? new JsonObject()), 
			JsonValueToString(additionalData ?? new JsonObject())
		);
	}
	/// <summary>
	/// taskType is already a string here. There is no volume argument because the Controlled
	/// mapping has no EndSystemVolume column.
	/// </summary>
	public void LogControlled(int run, string name, string taskType, double startTime, double endTime, JsonArray thresholds,
		JsonObject scriptContext, JsonObject additionalData)
	{
		PushLine
		(
			"Controlled", run, name, taskType, startTime, endTime, JsonValueToString(thresholds),	
			JsonValueToString(scriptContext ?? new JsonObject()), 
			JsonValueToString(additionalData ?? new JsonObject())
		);
	}
	/// <summary>
	/// volume fills the EndSystemVolume column, which comes after the start and end times.
	/// </summary>
	public void LogBreak(int run, string name, double startTime, double endTime, float volume)
	{
		PushLine
		(
			"Break", run, name, startTime, endTime, volume	
		);
	}
	/// <summary>
	/// The whole input object is serialised into the single Input column.
	/// </summary>
	public void LogInput(int run, string name, double startTime, double endTime, JsonObject input)
	{
		PushLine
			(
					"Input", run, name, startTime, endTime, JsonValueToString(input)
			);
	}
	/// <summary>
	/// The bounds are strings and the response is an int; each goes into its own column without
	/// conversion.
	/// </summary>
	public void LogSurvey(int run, string name, string question, string lowerBound, string upperBound, 
						int response, double startTime, double endTime)
	{
		PushLine
			(
					"Survey", run, name, question, lowerBound, upperBound, response, startTime, endTime
			);
	}
	/// <summary>
	/// Script rows mark a single instant, with one Time value instead of a start and end pair, as
	/// AssessmentNotFound rows do.
	/// </summary>
	public void LogScript(int run, string name, double time)
	{
		PushLine
			(
					"Script", run, name, time
			);
	}
	public void LogReport(int run, string name, double startTime, double endTime, JsonObject reports)
	{
		PushLine
			(
					"Report", run, name, startTime, endTime, JsonValueToString(reports)
			);
	}
	public void LogInstructions(int run, string name, double startTime, double endTime)
	{
		PushLine
			(
					"Instructions", run, name, startTime, endTime
			);
	}
	public void LogAssessmentNotFound(int run, string name, double time)
	{
		PushLine
			(
			"AssessmentNotFound", run, name, time
			);
	}
	public void LogVisualization(int run, string name, double startTime, double endTime)
	{
		PushLine
			(
					"Visualization", run, name, startTime, endTime
			);
	}
	/// <summary>
	/// problemSet goes in right after run, matching the MatrixReasoning column order; volume fills
	/// EndSystemVolume.
	/// </summary>
	public void LogMatrixReasoning(int run, string problemSet, int hits, int misses, int noResponses, double startTime, double endTime, float volume)
	{
		PushLine
			(
					"MatrixReasoning", run, problemSet, hits, misses, noResponses, startTime, endTime, volume
			);
	}

	public void LogDogsAndMonkeys(int run, int hits, int misses, int noResponses, double startTime, double endTime, float volume)
	{
		PushLine
			(
					"DogsAndMonkeys", run, hits, misses, noResponses, startTime, endTime, volume
			);
	}
	/// <summary>
	/// totalImperfectSequence fills ImperfectTrials, and timeStarted and timeFinished fill
	/// StartTime and EndTime. stimulusType and corsiTask are passed as enums without conversion.
	/// </summary>
	public void LogCorsiBlock(int run, CorsiStimulusType stimulusType, int longestForwardSequenceLength, 
		int longestReverseSequenceLength, int totalHits, int totalMisses, int totalNoResponse, 
		int totalImperfectSequence, int numCorrectResponsesInCorrectSpot, 
		int numCorrectResponsesInWrongSpot, int distractorHits, int distractorMisses, int distractorNoResponse,
		CorsiTask corsiTask, double timeStarted, double timeFinished, float volume)
	{
		PushLine
			(
			"CorsiBlocks", run, stimulusType, longestForwardSequenceLength,
			longestReverseSequenceLength, totalHits, totalMisses, totalNoResponse,
			totalImperfectSequence, numCorrectResponsesInCorrectSpot, numCorrectResponsesInWrongSpot,
			distractorHits, distractorMisses, distractorNoResponse, corsiTask, timeStarted, timeFinished,
			volume
			);
	}

	/// <summary>
	/// Has the same shape as LogWordListInstructions and LogDrawingInstructions and differs only in
	/// its key.
	/// </summary>
	public void LogTrailMakingInstructions(int run, double startTime, double endTime, JsonObject parameters)
	{
		PushLine
			(
				"TrailMakingInstructions", run, startTime, endTime, JsonValueToString(parameters)
			);
	}

	/// <summary>
	/// demoEndTime sits between startTime and endTime, both in the parameter list and in the
	/// columns.
	/// </summary>
	public void LogTrailMakingDemonstration(int run, double startTime, double demoEndTime, double endTime, JsonObject parameters,
		JsonObject circleInfo)
	{
		PushLine
			(
				"TrailMakingDemonstration", run, startTime, demoEndTime, endTime, JsonValueToString(parameters), JsonValueToString(circleInfo)
			);
	}

	/// <summary>
	/// Serialises two separate summaries: summaryData goes into Summary and finalSummaryData into
	/// FinalSummary.
	/// </summary>
	public void LogTrailMakingTask(int run, double startTime, double startDrawTime, double endDrawTime, double endTime,
		JsonObject parameters, JsonObject summaryData, JsonObject finalSummaryData)
	{
		PushLine
			(
				"TrailMakingTask", run, startTime, startDrawTime, endDrawTime, endTime, JsonValueToString(parameters),
				JsonValueToString(summaryData), JsonValueToString(finalSummaryData)
			);
	}

	public void LogWordListInstructions(int run, double startTime, double endTime, JsonObject parameters)
	{
		PushLine
			(
				"WordListInstructions", run, startTime, endTime, JsonValueToString(parameters)
			);
	}
	public void LogWordListShowWords(int run, double startTime, double endTime, JsonObject parameters, JsonArray wordList)
	{
		PushLine
			(
				"WordListShowWords", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(wordList)
			);
	}
	/// <summary>
	/// Writes under the key Recording, not a word-list key, so these rows use the Recording
	/// columns.
	/// </summary>
	public void LogWordListRecall(int run, double startTime, double endTime, JsonObject parameters, JsonObject summary)
	{
		PushLine
			(
				"Recording", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(summary)
			);
	}
	public void LogWordListRecognition(int run, double startTime, double firstAnswerTime, double lastAnswerTime,
		double endTime, JsonObject parameters, JsonObject summary)
	{
		PushLine
			(
				"WordListRecognition", run,	startTime, firstAnswerTime, lastAnswerTime, endTime, JsonValueToString(parameters),
				JsonValueToString(summary)
			);
	}
	/// <summary>
	/// Writes under the VerbalQuestion key. recordingName is passed as a plain string; only
	/// parameters is serialised.
	/// </summary>
	public void LogWordListPlayback(int run, double startTime, double recordingStartTime, double recordingEndTime,
		double endTime, string recordingName, JsonObject parameters)
	{
		PushLine
			(
				"VerbalQuestion", run, startTime, recordingStartTime, recordingEndTime, endTime, recordingName, JsonValueToString(parameters)
			);
	}
	public void LogWordPairTraining(int run, double startTime, double endTime, JsonObject parameters, JsonArray wordPairs)
	{
		PushLine
			(
				"WordPairTraining", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(wordPairs)
			);
	}
	public void LogWordPairRecall(int run, double startTime, double endTime, JsonObject parameters, JsonArray recordings)
	{
		PushLine
			(
				"WordPairRecall", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(recordings)
			);
	}
	public void LogImagesRecall(int run, double startTime, double endTime, JsonObject parameters, JsonArray recordings)
	{
		PushLine
			(
				"ImagesRecall", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(recordings)
			);
	}
	/// <summary>
	/// Duration is computed as endTime - startTime. PercentCorrect is a fraction, not scaled by
	/// 100: 7 correct of 10 answers gives 0.7. The cast to double avoids integer division, which
	/// would give 0 here. When totalAnswers is 0, the double division gives NaN for 0 correct or
	/// positive infinity otherwise, instead of throwing.
	/// </summary>
	public void LogWordListMultipleChoice(int run, double startTime, double endTime, int numCorrect, int totalAnswers, JsonObject parameters,
		JsonArray multipleChoiceAnswers)
	{
		PushLine
			(
				"WordListMultipleChoice", run, startTime, endTime, endTime - startTime, numCorrect, totalAnswers, ((double)numCorrect / totalAnswers), JsonValueToString(parameters), JsonValueToString(multipleChoiceAnswers)
			);
	}
	public void LogDrawingInstructions(int run, double startTime, double endTime, JsonObject parameters)
	{
		PushLine
			(
				"DrawingInstructions", run, startTime, endTime, JsonValueToString(parameters)
			);
	}
	public void LogDrawingTask(int run, double startTime, double endTime, JsonObject parameters, JsonArray drawings)
	{
		PushLine
			(
			"DrawingTask", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(drawings)
			);
	}
	public void LogQuestionnaireTask(int run, double startTime, double endTime, JsonObject parameters, JsonArray answers)
	{
		PushLine
			(
				"Questionnaire", run, startTime, endTime, JsonValueToString(parameters), JsonValueToString(answers)
			);
	}

	/// <summary>
	/// eventLogName is passed as a plain string between the serialised parameters and results.
	/// </summary>
	public void LogAvdatTask(int run, double startTime, double endTime, JsonObject parameters, string eventLogName, JsonObject results)
	{
		PushLine
			(
				"Avdat", run, startTime, endTime, JsonValueToString(parameters), eventLogName, JsonValueToString(results)
			);
	}

	/// <summary>
	/// duration and wordsPerMinute come from the caller and are not derived from the times, unlike
	/// the multiple-choice row.
	/// </summary>
	public void LogReadingSpeedTask(int run, double startTime, double endTime, JsonObject parameters, string eventLogName,
	double duration, int wordCount, double wordsPerMinute)
	{
		PushLine
			(
				"ReadingSpeed", run, startTime, endTime, JsonValueToString(parameters), eventLogName, duration, wordCount, wordsPerMinute
			);
	}

	/// <summary>
	/// Writes under the Cancellation key. stimSet is converted with ToString(). timeStarted and
	/// timeFinished are placed after totalHitAccuracy, as the mapping orders StartTime and EndTime.
	/// </summary>
	public void LogD2(int run, D2Engine.StimSet stimSet, int hits, int misses, int falseAlarms, int correctRejections, float totalHitAccuracy, double timeStarted,
		double timeFinished, double concentrationPerformance, double totalPerformance, double totalPerfectRows, JsonObject parameters, string eventLogName, 
		string trialLogName)
	{
		PushLine
			(
				"Cancellation", run, stimSet.ToString(), hits, misses, falseAlarms, correctRejections, totalHitAccuracy,
				timeStarted, timeFinished, concentrationPerformance, totalPerformance, totalPerfectRows, JsonValueToString(parameters),
				eventLogName, trialLogName
			);
	}

	/// <summary>
	/// There is no run argument; the Element column is read from ProtocolManager.ElementNumber. The
	/// three trial arrays are serialised separately, each into its own column.
	/// </summary>
	public void LogLetterNumberSpan(int hit, int miss, int startingSequenceLength, int longestPerfectSequence, int endingSequenceLength, int imperfectTrials,
		int correctResponsesCorrectSpot, int correctResponsesWrongSpot, string stimSet,
		float averageLetterInputTime, float averageNumberInputTime,
		JsonArray trialSequences, JsonArray trialResponses, JsonArray trialReactionTimes, double timeStarted, double timeFinished)
	{
		PushLine
			(
				"LetterNumber", BGC.Study.ProtocolManager.ElementNumber, hit, miss, startingSequenceLength, longestPerfectSequence, endingSequenceLength, imperfectTrials,
				correctResponsesCorrectSpot, correctResponsesWrongSpot, stimSet, averageLetterInputTime, averageNumberInputTime,
				JsonValueToString(trialSequences), JsonValueToString(trialResponses), JsonValueToString(trialReactionTimes), timeStarted, timeFinished
			);
	}


	/// <summary>
	/// 29 values follow the key: run, the two times, the serialised parameters, then five groups of
	/// five metrics in the mapping's order (congruent, incongruent, switch, non-switch, total).
	/// </summary>
	public void LogFlanker(int run, double startTime, double endTime, JsonObject parameters, 
		int congruentHits, int congruentMisses, int congruentNoResponses, float congruentHitAccuracy, double congruentHitAverageReactionTime,
		int incongruentHits, int incongruentMisses, int incongruentNoResponses, float incongruentHitAccuracy, double incongruentHitAverageReactionTime,
		int switchHits, int switchMisses, int switchNoResponses, float switchHitAccuracy, double switchHitAverageReactionTime,
		int nonSwitchHits, int nonSwitchMisses, int nonSwitchNoResponses, float nonSwitchHitAccuracy, double nonSwitchHitAverageReactionTime,
		int totalHits, int totalMisses, int totalNoResponses, float totalHitAccuracy, double totalHitAverageReactionTime
		)
	{
		PushLine
			(
				"Flanker", run, startTime, endTime, JsonValueToString(parameters),
					congruentHits, congruentMisses, congruentNoResponses, congruentHitAccuracy, congruentHitAverageReactionTime,
					incongruentHits, incongruentMisses, incongruentNoResponses, incongruentHitAccuracy, incongruentHitAverageReactionTime,
					switchHits, switchMisses, switchNoResponses, switchHitAccuracy, switchHitAverageReactionTime,
					nonSwitchHits, nonSwitchMisses, nonSwitchNoResponses, nonSwitchHitAccuracy, nonSwitchHitAverageReactionTime,
					totalHits, totalMisses, totalNoResponses, totalHitAccuracy, totalHitAverageReactionTime
			);
	}

	/// <summary>
	/// The parameter order differs from the NBack columns. Trials is pushed before hits, and
	/// endingLevel and highestLevel go after falseAlarms into CurrentNLevel and HighestNLevel.
	/// blockNumber fills Block, and the element comes from ProtocolManager.ElementNumber.
	/// </summary>
	public void LogNearTransferStim(int blockNumber, int endingLevel, int highestLevel, int trials, int hits, int misses, int falseAlarms, NearTransferSet stimulusSet)
	{
		PushLine
			(
				"NBack", BGC.Study.ProtocolManager.ElementNumber, blockNumber, trials, hits, misses, falseAlarms, endingLevel, highestLevel, stimulusSet
			);
	}

	/// <summary>
	/// Uses the same layout as LogFlanker, with color and shape groups in place of the congruent
	/// and incongruent groups.
	/// </summary>
	public void LogRuleSwitch(int run, double startTime, double endTime, JsonObject parameters,
		int colorHits, int colorMisses, int colorNoResponses, float colorHitAccuracy, double colorHitAverageReactionTime,
		int shapeHits, int shapeMisses, int shapeNoResponses, float shapeHitAccuracy, double shapeHitAverageReactionTime,
		int switchHits, int switchMisses, int switchNoResponses, float switchHitAccuracy, double switchHitAverageReactionTime,
		int nonSwitchHits, int nonSwitchMisses, int nonSwitchNoResponses, float nonSwitchHitAccuracy, double nonSwitchHitAverageReactionTime,
		int totalHits, int totalMisses, int totalNoResponses, float totalHitAccuracy, double totalHitAverageReactionTime
	)
	{
		PushLine
		(
			"RuleSwitch", run, startTime, endTime, JsonValueToString(parameters),
				colorHits, colorMisses, colorNoResponses, colorHitAccuracy, colorHitAverageReactionTime,
				shapeHits, shapeMisses, shapeNoResponses, shapeHitAccuracy, shapeHitAverageReactionTime,
				switchHits, switchMisses, switchNoResponses, switchHitAccuracy, switchHitAverageReactionTime,
				nonSwitchHits, nonSwitchMisses, nonSwitchNoResponses, nonSwitchHitAccuracy, nonSwitchHitAverageReactionTime,
				totalHits, totalMisses, totalNoResponses, totalHitAccuracy, totalHitAverageReactionTime
		);
	}

	/// <summary>
	/// The four counts follow the serialised parameters in the order Miss, Bronze, Silver, Gold.
	/// </summary>
	public void LogGaborContour(int run, double startTime, double endTime, JsonObject parameters,
		int miss, int bronze, int silver, int gold)
	{
		PushLine
			(
				"GaborContour", run, startTime, endTime, JsonValueToString(parameters),
					miss, bronze, silver, gold
			);
	}

	/// <summary>
	/// ER40 carries only the total group of the five metrics that Flanker and RuleSwitch record per
	/// group.
	/// </summary>
	public void LogER40(int run, double startTime, double endTime, JsonObject parameters,
		int totalHits, int totalMisses, int totalNoResponses, float totalHitAccuracy, double totalHitAverageReactionTime)
	{
		PushLine
		(
			"ER40", run, startTime, endTime, JsonValueToString(parameters),
				totalHits, totalMisses, totalNoResponses, totalHitAccuracy, totalHitAverageReactionTime
		);
	}

	/// <summary>
	/// Returns an empty object, so this logger defines no value mappings.
	/// </summary>
	protected override JsonObject ConstructValueMapping()
	{
		return new JsonObject();
	}
}
