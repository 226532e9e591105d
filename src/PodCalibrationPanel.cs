/*
 * Runs a Unity panel that walks the user through connecting a Pod and a SoundLevelMeter, then
 * either calibrating or validating the left and right channels. Button handlers, modal callbacks
 * and async methods only write newPhase. Each Update first applies that value in HandleNewPhase,
 * which sets up the UI, and then polls the shared completed flag and the stageTimer deadline for
 * the current phase. When a step finishes, PrepareNextMeasurement or PrepareNextValidation picks
 * the next stimulus (oscillator tone, tone, narrowband, then broadband) and starts an async void
 * method. That method plays the stimulus through clipPlayer, reads the meter and pushes the result
 * into AudiometricCalibration. One CancellationTokenSource spans a run; errors, completion and
 * FocusLost cancel and null it, and pending async steps check for that after each presentation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BGC.Audio.Audiometry;
using BGC.Audio.FilterBank;
using BGC.Study;
using BGC.Users;
using BGC.UI.Dialogs;
using BGC.Audio;
using Stimuli.Pod;
using Integrations.SLM;
using Stimuli.CustomCalibration;
using Stimuli.Transforms;
using Stimuli.Sounds;
using BGC.Settings;
using UnityEngine;
using UnityEngine.UI;

public class PodCalibrationPanel : SubFrame {
	/// <summary>
	/// Order matters here: the sweeps finish a channel with phase + 1. So CalibrateLeft must be
	/// followed by CalibrationSetupRight, CalibrateRight by CalibrationComplete, ValidateLeft by
	/// ValidationSetupRight and ValidateRight by ValidationComplete. MAX is the "no pending change"
	/// marker for newPhase.
	/// </summary>
	private enum Phase {
		Ready,
		ConnectPod,
		ConnectingPod,
		ConnectSLM,
		ConnectingSLM,
		CalibrationSetupLeft,
		CalibrateLeft,
		CalibrationSetupRight,
		CalibrateRight,
		CalibrationComplete,
		ValidationSetupLeft,
		ValidateLeft,
		ValidationSetupRight,
		ValidateRight,
		ValidationComplete,
		DisplayError,
		MAX
	}

	/// <summary>
	/// Stimulus sets run in this order for each channel, in both calibration and validation. MAX is
	/// only the field's starting value; if the PrepareNext methods ever see it, they log it and
	/// switch to DisplayError.
	/// </summary>
	private enum CalibrationPhase
	{
		Oscillator,
		PureTone,
		Narrowband,
		Broadband,
		MAX
	}

	/// <summary>
	/// Frequencies for the Oscillator and PureTone sweeps. frequencyIndex walks this array from 0,
	/// and reaching Length moves the sweep on to the next stimulus set.
	/// </summary>
	private static double[] toneFrequencies = { 250, 500, 1000, 1500, 2000, 3000, 4000, 6000, 8000, 9000, 10000, 11200, 12500, 14000, 16000 };
	/// <summary>
	/// Centre frequencies for the Narrowband sweep. The array is separate from toneFrequencies, and
	/// the sweep checks bandFrequencies.Length on its own; the two arrays hold the same 15 values.
	/// </summary>
	private static double[] bandFrequencies = { 250, 500, 1000, 1500, 2000, 3000, 4000, 6000, 8000, 9000, 10000, 11200, 12500, 14000, 16000 };
	
	//engine references
	[Header("Engine References")]
	[SerializeField] private PodAwareClipPlayer clipPlayer = null;
	
	// Calibration Panel References
	[Header("Calibration Panel UI")] 
	[SerializeField] private Text calibrationChannelText = null;
	/// <summary>
	/// Status line that every phase and every measurement overwrites with what is happening now.
	/// </summary>
	[SerializeField] private Text instructionsText = null;
	/// <summary>
	/// Pressing it disables it at once; HandleNewPhase enables it again only for phases that wait
	/// on the user.
	/// </summary>
	[SerializeField] private Button continueButton = null;
	[SerializeField] private Text continueButtonText = null;
	/// <summary>
	/// Doubles as the Validate button while in Ready, and as the cancel-with-confirmation button
	/// during a run.
	/// </summary>
	[SerializeField] private Button cancelButton = null;
	[SerializeField] private Text cancelButtonText = null;
	/// <summary>
	/// Opens the stored calibration view through menuManager.
	/// </summary>
	[SerializeField] private Button viewButton = null;

	/// <summary>
	/// Filled from PodManager.GetPorts on each FocusAcquired; its value indexes comPorts.
	/// </summary>
	[SerializeField] private Dropdown comPortDropdown = null;
	/// <summary>
	/// Its selected option text, "Channel1" or "Channel2", is what ConnectSLM passes to
	/// SoundLevelMeter.Connect.
	/// </summary>
	[SerializeField] private Dropdown slmChannelDropdown = null;
	/// <summary>
	/// Checked by VerifyIPAddress before the meter is created.
	/// </summary>
	[SerializeField] private InputField ipInputField = null;
	/// <summary>
	/// The user name and password must both be non-empty before the meter is created; the password
	/// is used untrimmed.
	/// </summary>
	[SerializeField] private InputField userNameInputField = null;
	[SerializeField] private InputField passwordInputField = null;

	/// <summary>
	/// About 1.118. Any tone or band estimate above this makes the step stop with an "exceeds
	/// output" skip. The ceiling probe plays at one tenth of it, about 0.112.
	/// </summary>
	private readonly double MAX_ALLOWED_RMS = 0.5 * Math.Sqrt(5.0);
	
	/// <summary>
	/// Pending transition that HandleNewPhase consumes on the next Update, then resets to MAX.
	/// Every writer only sets this value, so the UI changes always happen on the Update path.
	/// </summary>
	private Phase newPhase = Phase.MAX;
	/// <summary>
	/// Committed phase. It changes only at the end of HandleNewPhase (and in FocusAcquired), and
	/// Update's polling switches on it.
	/// </summary>
	private Phase phase;

	//calibration Variables
	private AudioChannel currentCalibrationChannel;

	/// <summary>
	/// Index into the active frequency array. During validation it also serves as the done counter
	/// for the single broadband check, which runs once at index 0.
	/// </summary>
	private int frequencyIndex;
	/// <summary>
	/// Deadline in Time.time seconds. Connecting sets it 30 or 60 s ahead, and each measure or
	/// validate call sets it 240 s ahead. Update raises an error once it passes while completed is
	/// still false.
	/// </summary>
	private double stageTimer;
	
	/// <summary>
	/// Which stimulus set the running sweep is on. HandleNewPhase sets it to Oscillator when a
	/// channel's calibration or validation starts.
	/// </summary>
	private CalibrationPhase calibrationPhase = CalibrationPhase.MAX;
	/// <summary>
	/// Current calibration level in dB HL. Entering CalibrateLeft or CalibrateRight sets it to 105,
	/// so the first subtraction of LEVEL_STRIDE gives 100. The 91 here is replaced before any sweep
	/// uses it.
	/// </summary>
	private double stimulusLevel = 91;
	/// <summary>
	/// NaN means not yet measured, so the next measure call takes a meter reading before playing
	/// anything. It is reset when a channel starts and each time the sweep moves to a new frequency
	/// or stimulus set. It then serves every level at that frequency.
	/// </summary>
	private double noiseFloorSPL = double.NaN;
	/// <summary>
	/// NaN means not yet probed. It is reset at the same points as noiseFloorSPL and holds the
	/// highest target SPL worth trying, capped at MAX_LEVEL_SPL.
	/// </summary>
	private double presentationCeilingSPL = double.NaN;
	/// <summary>
	/// Message that DisplayError shows after "Calibration Error: ". It is set just before newPhase
	/// becomes DisplayError.
	/// </summary>
	private string errorText = "";
	/// <summary>
	/// True for a Calibrate run and false for a Validate run. It decides where ConnectingSLM leads
	/// and which result set DisplayError drops.
	/// </summary>
	private bool fullCalibration = true;

	//pod and slm connections
	private string[] comPorts;
	/// <summary>
	/// Tone stimulus reused for every tone presentation. Its Frequency, PresentationChannel and
	/// TargetRMS are set before each BuildStream call on calibrationToneSound.
	/// </summary>
	private PodCalibrationTone calibrationToneStim;
	private SoundBase calibrationToneSound;
	/// <summary>
	/// Band stimulus shared by the narrowband and broadband steps. Each step rewrites its band
	/// edges, centre and channel before playing.
	/// </summary>
	private PodCalibrationBand calibrationBandStim;
	private SoundBase calibrationBandSound;
	/// <summary>
	/// Created only when Continue is pressed in ConnectSLM with a valid IP and credentials, so
	/// every measure method depends on that step having run.
	/// </summary>
	private SoundLevelMeter soundLevelMeter;
	/// <summary>
	/// Created by the Calibrate or Validate press, then cancelled, disposed and nulled on error,
	/// completion or focus loss. The async methods treat a null source as cancelled.
	/// </summary>
	private CancellationTokenSource calibrationCancellationSource;
	/// <summary>
	/// Handshake between the async steps and Update. Each step sets it false before its first await
	/// and true when it ends, whether it succeeded or skipped.
	/// </summary>
	private bool completed;

	private MenuManager menuManager;
	/// <summary>
	/// Cap on presentationCeilingSPL: even a loud probe never lets a target above 100 dB SPL
	/// through.
	/// </summary>
	private const double MAX_LEVEL_SPL = 100.0;
	/// <summary>
	/// With LEVEL_UPPER_BOUND and LEVEL_STRIDE, the sweep visits 100, 95, … 5 dB HL, 20 levels in
	/// all. The next value, 0, is below this bound and rolls the sweep over to the next frequency.
	/// </summary>
	private const double LEVEL_LOWER_BOUND = 1.0;
	private const double LEVEL_UPPER_BOUND = 100.0;
	private const double LEVEL_STRIDE = 5.0;
	/// <summary>
	/// Connect timeouts are in seconds and are compared against Time.time through stageTimer.
	/// </summary>
	private const double CONNECT_POD_TIMEOUT = 30.0;
	private const double CONNECT_SLM_TIMEOUT = 60.0;
	/// <summary>
	/// Per-step deadline: each measure or validate call must report completed within 240 s, or
	/// Update shows an error.
	/// </summary>
	private const double MEASURE_SLM_TIMEOUT = 240.0;
	/// <summary>
	/// Limit on the adjust-and-remeasure loop inside one calibration step. When it runs out, the
	/// step is skipped rather than treated as an error.
	/// </summary>
	private const double CONVERGE_TIMEOUT = 120.0;
	/// <summary>
	/// Passed to the meter as the duration of each reading. The range checks also subtract it from
	/// the target as the margin above the noise floor.
	/// </summary>
	private const double MEASURE_SLM_TIME = 5.0;
	/// <summary>
	/// Every validation check, for every frequency and stimulus set, plays at this one 80 dB HL
	/// level.
	/// </summary>
	private const double VALIDATION_TEST_LEVEL = 80.0;
	
	
	/// <summary>
	/// Builds the two reusable stimuli and their sounds once, wires the three buttons, and fills
	/// the SLM channel dropdown with its two fixed options.
	/// </summary>
	private void Awake()
	{
		calibrationToneStim = new PodCalibrationTone()
		{
			ApplyToTargetInterval = true,
			TransformCollection = new TransformCollection()
			{
				Transforms = new List<TransformBase>()
			}
		};
		// The sound is constructed once. Later steps change calibrationToneStim's fields and call
		// BuildStream on this same object for each presentation.
		calibrationToneSound = calibrationToneStim.ConstructSound();

		
		calibrationBandStim = new PodCalibrationBand()
		{
			ApplyToTargetInterval = true,
			TransformCollection = new TransformCollection()
			{
				Transforms = new List<TransformBase>()
			}
		};
		calibrationBandSound = calibrationBandStim.ConstructSound();
		
		// Cancel is wired to CancelButtonPressed, which in the Ready phase starts a validation run
		// instead of cancelling.
		cancelButton.onClick.AddListener(CancelButtonPressed);
		continueButton.onClick.AddListener(ContinueButtonPressed);
		viewButton.onClick.AddListener(ViewButtonPressed);
		
		// Cleared first so the list holds exactly the two options, with Channel1 selected.
		slmChannelDropdown.ClearOptions();
		slmChannelDropdown.options.Add(new Dropdown.OptionData("Channel1"));
		slmChannelDropdown.options.Add(new Dropdown.OptionData("Channel2"));
		slmChannelDropdown.value = 0;
		slmChannelDropdown.RefreshShownValue();
	}

	/// <summary>
	/// ViewButtonPressed is the only user of menuManager, so this must run before the view button
	/// can be pressed.
	/// </summary>
	public void Initialize(MenuManager menuManager)
	{
		this.menuManager = menuManager;
	}

	/// <summary>
	/// Resets the panel to Ready each time it gains focus. Setting newPhase to Ready makes the next
	/// Update run the Ready setup, which also limits the Validate button to when a calibration
	/// profile exists.
	/// </summary>
	public override void FocusAcquired()
	{
		continueButtonText.text = "Calibrate";
		continueButton.interactable = true;

		cancelButtonText.text = "Validate";
		cancelButton.interactable = true;

		phase = Phase.Ready;
		newPhase = Phase.Ready;
		errorText = "";
		
		// Read stored Pod port
		comPorts = PodManager.GetPorts();
		// Cleared so that repeated focus does not stack duplicate entries.
		comPortDropdown.options.Clear();
		int comPortIndex = 0;
		string savedPort = null;
		if (PlayerData.GlobalData.HasKey("PodPort"))
		{
			savedPort = PlayerData.GlobalData.GetString("PodPort", "");
		}

		for (int i = 0; i < comPorts.Length; i++)
		{
			string comPort = comPorts[i];
			comPortDropdown.options.Add(new Dropdown.OptionData(comPort));
			if (savedPort != null && comPort == savedPort)
			{
				comPortIndex = i;
			}
		}

		comPortDropdown.value = comPortIndex;
		comPortDropdown.RefreshShownValue();
		
		// All connection inputs and the channel label start hidden; HandleNewPhase shows each one
		// in its own phase.
		comPortDropdown.transform.parent.gameObject.SetActive(false);
		slmChannelDropdown.transform.parent.gameObject.SetActive(false);
		ipInputField.transform.parent.gameObject.SetActive(false);
		userNameInputField.transform.parent.gameObject.SetActive(false);
		passwordInputField.transform.parent.gameObject.SetActive(false);
		calibrationChannelText.transform.parent.gameObject.SetActive(false);
	}

	/// <summary>
	/// Stops playback, cancels the running run so pending async steps stop at their next check, and
	/// asks AudiometricCalibration to drop the Pod results.
	/// </summary>
	public override void FocusLost()
	{
		StopTone();
		clipPlayer.Clear();
		
		calibrationCancellationSource?.Cancel();
		calibrationCancellationSource?.Dispose();
		calibrationCancellationSource = null;
		AudiometricCalibration.DropCalibrationResults(AudiometricCalibration.Source.Pod);
	}

	private void StopTone()
	{
		clipPlayer.Stop();
	}

	/// <summary>
	/// HandleNewPhase runs first, so a transition requested last frame is committed before the
	/// phase's polling below.
	/// </summary>
	private void Update()
	{
		HandleNewPhase();
		
		switch (phase)
		{
			case Phase.Ready:
				break;				
			case Phase.ConnectPod:
				break;
			case Phase.ConnectingPod:
				// completed is set by ConnectPod once PodManager.Initialize answers; a false
				// result is handled there as an error.
				if (completed)
				{
					newPhase = Phase.ConnectSLM;
				}
				else if (Time.time > stageTimer)
				{
					errorText = $"Failed to connect to Pod within {CONNECT_POD_TIMEOUT} seconds";
					newPhase = Phase.DisplayError;
				}
				break;
			case Phase.ConnectSLM:
				break;
			case Phase.ConnectingSLM:
				if (completed)
				{
					// Calibrate runs go to calibration setup and Validate runs to validation
					// setup, both starting with the left channel.
					newPhase = fullCalibration ? Phase.CalibrationSetupLeft : Phase.ValidationSetupLeft;
				}
				else if (Time.time > stageTimer)
				{
					errorText = $"Failed to connect to SLM within {CONNECT_SLM_TIMEOUT} seconds";
					newPhase = Phase.DisplayError;
				}
				break;
			case Phase.CalibrationSetupLeft:
				break;
			case Phase.CalibrateLeft:
			case Phase.CalibrateRight:
				// completed turns true when a measure call ends by any path, including skips.
				// PrepareNextMeasurement then starts the next call, which clears completed before
				// its first await, so the next frame does not start a second one.
				if (completed)
				{
					PrepareNextMeasurement();
				}
				else if (Time.time > stageTimer)
				{
					// Timeout while still waiting on the meter. DisplayError cancels the token
					// source, and the pending call bails at its next cancellation check.
					errorText = "Failed to receive SLM response within timeout";
					newPhase = Phase.DisplayError;
					StopTone();
				}
				break;
			case Phase.CalibrationSetupRight:
				break;
			case Phase.CalibrationComplete:
				break;
			case Phase.ValidationSetupLeft:
                break;
            case Phase.ValidateLeft:
            case Phase.ValidateRight:
                // Same handshake as calibration, but PrepareNextValidation advances one frequency
                // per completed check.
                if (completed)
                {
					PrepareNextValidation();
                }
                else if (Time.time > stageTimer)
                {
                    errorText = "Failed to receive SLM response within timeout";
                    newPhase = Phase.DisplayError;
                    StopTone();
                }
                break;

            case Phase.ValidationSetupRight:
                break;
			case Phase.ValidationComplete:
				break;
			case Phase.DisplayError:
				break;
			case Phase.MAX:
			default:
				Debug.LogError($"Unexpected Calibration Phase: {phase}");
				break;
		}
	}

	/// <summary>
	/// The button is disabled before anything else so a double press cannot start a step twice.
	/// Phases that wait on the user enable it again in HandleNewPhase; the connecting and measuring
	/// phases leave it disabled.
	/// </summary>
	private void ContinueButtonPressed()
	{
		continueButton.interactable = false;
		switch (phase)
		{
			case Phase.Ready:
				newPhase = Phase.ConnectPod;
				// Each Calibrate press starts a fresh token source for the whole run.
				calibrationCancellationSource = new CancellationTokenSource();
				fullCalibration = true;
				break;
			
			case Phase.ConnectPod:
				newPhase = Phase.ConnectingPod;
				// The deadline is set before ConnectPod starts so the timeout counts from the
				// press.
				stageTimer = Time.time + CONNECT_POD_TIMEOUT;
				ConnectPod();
				break;
			
			case Phase.ConnectSLM:
				string ipPendingInput = ipInputField.text.Trim();
				string userNamePendingInput = userNameInputField.text.Trim();
				string passwordPendingInput = passwordInputField.text;
				// On bad input the phase stays ConnectSLM and the button is enabled again so the
				// user can retry.
				if (!VerifyIPAddress(ipPendingInput))
				{
					ModalDialog.ShowSimpleModal(ModalDialog.Mode.OK,
						"IP Parsing Error",
						$"IP Address Not Valid.\nEnter SLM IP Address.");
					continueButton.interactable = true;
					break;
				}

				if (string.IsNullOrEmpty(userNamePendingInput) || string.IsNullOrEmpty(passwordPendingInput))
				{
					ModalDialog.ShowSimpleModal(ModalDialog.Mode.OK,
						"Credentials Not Provided",
						$"Sound Level Meter requires the web UserName and Password be provided.\nThese are set in the device preferences.");
					continueButton.interactable = true;
					break;
				}
				// The "SLMLogging" setting is read at creation, so changing it affects only meters
				// created later.
				soundLevelMeter = new SoundLevelMeter(ipPendingInput, userNamePendingInput, passwordPendingInput, BaseSettingsMenu.GetSettingBool("SLMLogging"));
				newPhase = Phase.ConnectingSLM;
				stageTimer = Time.time + CONNECT_SLM_TIMEOUT;
				ConnectSLM();
				break;

			case Phase.CalibrationSetupLeft:
				// Calibration is initiated only at the left setup; the right channel continues the
				// same session after CalibrationSetupRight.
				AudiometricCalibration.InitiateCalibration(RETSPLManager.GetRETSPL("DD450"));
				newPhase = Phase.CalibrateLeft;
				break;
			
			case Phase.CalibrationSetupRight:
				newPhase = Phase.CalibrateRight;
				break;
			
			case Phase.CalibrationComplete:
				// Continue here is reached only if pressed before the completion modal returns to
				// Ready; the press is logged and also returns to Ready.
				Debug.LogError($"Unexpected Calibration Phase: {phase}");
				newPhase = Phase.Ready;
				break;
			
			case Phase.ValidationSetupLeft:
                // Validation is initiated once per run at the left setup, mirroring
                // InitiateCalibration.
                AudiometricCalibration.InitiateValidation(RETSPLManager.GetRETSPL("DD450"));
                newPhase = Phase.ValidateLeft;
				break;
			
			case Phase.ValidationSetupRight:
				newPhase = Phase.ValidateRight;
				break;
			
			case Phase.ValidationComplete:
				Debug.LogError($"Unexpected Calibration Phase: {phase}");
				newPhase = Phase.Ready;
				break;
			
			// The Finish button after an error goes back to Ready, which enables the buttons
			// again.
			case Phase.DisplayError:
				newPhase = Phase.Ready;
				break;
			
			case Phase.MAX:
			default:
				Debug.LogError($"Unexpected Calibration Phase: {phase}");
				break;
		}
	}

	/// <summary>
	/// In Ready this acts as Validate. During a run it asks for confirmation, and Yes routes
	/// through DisplayError, which cancels the token and drops the results. Completion and error
	/// phases fall into the default branch and are only logged.
	/// </summary>
	private void CancelButtonPressed()
	{
		switch (phase)
		{
			case Phase.Ready:
				newPhase = Phase.ConnectPod;
				// Same start as Calibrate, but it marks a validation run. HandleNewPhase's Ready
				// case already set fullCalibration to true, so this false comes after it and
				// sticks.
				calibrationCancellationSource = new CancellationTokenSource();
				fullCalibration = false;
				break;
			
			case Phase.ConnectPod:
			case Phase.ConnectingPod:
			case Phase.ConnectSLM:
			case Phase.ConnectingSLM:
			case Phase.CalibrationSetupLeft:
			case Phase.CalibrateLeft:
			case Phase.CalibrationSetupRight:
			case Phase.CalibrateRight:
				ModalDialog.ShowSimpleModal(ModalDialog.Mode.YesNo, 
					"Cancel Calibration?", 
					$"Are you sure you want to cancel the current calibration procedure?", 
					result =>
					{
						switch (result)
						{
							case ModalDialog.Response.Yes:
								// The modal answers asynchronously, so the run may still be
								// measuring until DisplayError cancels the token.
								errorText = "Calibration Canceled";
								newPhase = Phase.DisplayError;
								break;
							case ModalDialog.Response.No:
								break;
							default:
								Debug.LogError($"Unexpected Modal Response: {result}");
								break;
						}
					});
				break;

			case Phase.ValidationSetupLeft:
			case Phase.ValidateLeft:
			case Phase.ValidationSetupRight:
			case Phase.ValidateRight:
				ModalDialog.ShowSimpleModal(ModalDialog.Mode.YesNo, 
					"Cancel Validation?", 
					$"Are you sure you want to cancel the current validation procedure?", 
					result =>
					{
						switch (result)
						{
							case ModalDialog.Response.Yes:
								errorText = "Validation Canceled";
								newPhase = Phase.DisplayError;
								break;
							case ModalDialog.Response.No:
								break;
							default:
								Debug.LogError($"Unexpected Modal Response: {result}");
								break;
						}
					});
				break;
			case Phase.MAX:
			default:
				Debug.LogError($"Unexpected Calibration Phase: {phase}");
				break;
		}
	}

	/// <summary>
	/// Pushes the calibration view window onto menuManager's window stack.
	/// </summary>
	private void ViewButtonPressed()
	{
		menuManager.PushWindowState(MenuManager.WindowState.Pod_ViewCalibration);
	}

	/// <summary>
	/// Runs from the Continue press; Update watches completed and stageTimer while this awaits.
	/// With no ports listed, the dropdown value 0 is not below Length 0, so the first check reports
	/// an error.
	/// </summary>
	private async void ConnectPod()
	{
		completed = false;
		if (comPortDropdown.value >= comPorts.Length)
		{
			errorText = "No ComPort selected for Pod";
			newPhase = Phase.DisplayError;
			return;
		}

		string comPortString = comPorts[comPortDropdown.value];
		completed = await PodManager.Initialize(comPortString, 19200);
		// A null source means the run ended while connecting, for example by an error or focus
		// loss; ?? true treats that as cancelled.
		if (!completed || (calibrationCancellationSource?.IsCancellationRequested ?? true))
		{
			errorText = "Failed to connect to Pod";
			newPhase = Phase.DisplayError;
		}
		else
		{
			// The port is stored only after a successful connect, so the next FocusAcquired
			// preselects it.
			PlayerData.GlobalData.SetString("PodPort", comPortString);
			PlayerData.Save();
		}
	}

	/// <summary>
	/// Passes the selected dropdown text as the meter channel and the run's token. A false result
	/// or a cancelled run becomes a DisplayError.
	/// </summary>
	private async void ConnectSLM()
    {
	    completed = false;
		completed = await soundLevelMeter.Connect(slmChannelDropdown.options[slmChannelDropdown.value].text, calibrationCancellationSource.Token);
		if (!completed || (calibrationCancellationSource?.IsCancellationRequested ?? true))
		{
			errorText = "Failed to connect to SLM";
	        newPhase = Phase.DisplayError;
		}
    }

	/// <summary>
	/// Advances the calibration sweep by one step and starts the matching async measure call.
	/// Levels go from 100 down in steps of 5 to 5 dB HL for each frequency, then on to the next
	/// frequency. After the last frequency the sweep falls through to the next stimulus set, and
	/// after broadband it moves to the next phase.
	/// </summary>
	private void PrepareNextMeasurement()
	{
		switch (calibrationPhase)
		{
			case CalibrationPhase.Oscillator:
				// The level is decremented before it is used. That is why entering a set with 105
				// produces a first measurement at 100.
				stimulusLevel -= LEVEL_STRIDE;
				if (stimulusLevel < LEVEL_LOWER_BOUND)
				{
					stimulusLevel = LEVEL_UPPER_BOUND;
					frequencyIndex++;
					noiseFloorSPL = double.NaN;
					presentationCeilingSPL = double.NaN;
					// Past the last frequency, the code resets to index 0 and level 105 and jumps
					// into the next set's case. Its first subtraction gives 100 at that set's
					// first frequency.
					if (frequencyIndex >= toneFrequencies.Length)
					{
						stimulusLevel = 105;
						frequencyIndex = 0;
						calibrationPhase = CalibrationPhase.PureTone;
						goto case CalibrationPhase.PureTone;
					}
				}
				// When a frequency rolls over, the new frequency starts directly at
				// LEVEL_UPPER_BOUND with a fresh noise floor and ceiling.
				MeasureOscillatorToneLevel(toneFrequencies[frequencyIndex], stimulusLevel);
				break;
			case CalibrationPhase.PureTone:
				stimulusLevel -= LEVEL_STRIDE;
				if (stimulusLevel < LEVEL_LOWER_BOUND)
				{
					stimulusLevel = LEVEL_UPPER_BOUND;
					frequencyIndex++;
					noiseFloorSPL = double.NaN;
					presentationCeilingSPL = double.NaN;
					if (frequencyIndex >= toneFrequencies.Length)
					{
						stimulusLevel = 105;
						frequencyIndex = 0;
						calibrationPhase = CalibrationPhase.Narrowband;
						goto case CalibrationPhase.Narrowband;
					}
				}
				MeasureToneLevel(toneFrequencies[frequencyIndex], stimulusLevel);
				break;
			case CalibrationPhase.Narrowband:
				stimulusLevel -= LEVEL_STRIDE;
				if (stimulusLevel < LEVEL_LOWER_BOUND)
				{
					stimulusLevel = LEVEL_UPPER_BOUND;
					frequencyIndex++;
					noiseFloorSPL = double.NaN;
					presentationCeilingSPL = double.NaN;
					if (frequencyIndex >= bandFrequencies.Length)
					{
						stimulusLevel = 105;
						frequencyIndex = 0;
						calibrationPhase = CalibrationPhase.Broadband;
						goto case CalibrationPhase.Broadband;
					}
				}
				MeasureNarrowbandLevel(bandFrequencies[frequencyIndex], stimulusLevel);
				break;
			// Broadband has no frequency loop: one pass from 100 down to 5 dB HL, keeping the
			// noise floor and ceiling from its first step.
			case CalibrationPhase.Broadband:
				stimulusLevel -= LEVEL_STRIDE;
				if (stimulusLevel < LEVEL_LOWER_BOUND)
				{
					stimulusLevel = LEVEL_UPPER_BOUND;
					// Relies on enum order: CalibrateLeft + 1 is CalibrationSetupRight and
					// CalibrateRight + 1 is CalibrationComplete. The level is reset, but no
					// measurement starts, so completed stays true until HandleNewPhase changes
					// phase.
					newPhase = phase + 1;
				}
				else
				{
					MeasureBroadbandLevel(stimulusLevel);
				}
				break;
			default:
				Debug.LogError($"Unexpected Stimulus Phase: {phase}");
				errorText = $"Unexpected Stimulus Phase: {phase}";
				newPhase = Phase.DisplayError;
				break;
		}
	}

    /// <summary>
    /// Runs one check per frequency at VALIDATION_TEST_LEVEL, 15 each for Oscillator, PureTone and
    /// Narrowband plus one broadband check. frequencyIndex is incremented after starting each
    /// check, so it points at the next frequency.
    /// </summary>
    private void PrepareNextValidation()
    {
        switch (calibrationPhase)
        {
            case CalibrationPhase.Oscillator:
				if (frequencyIndex >= toneFrequencies.Length)
                    {
						frequencyIndex = 0;
                        calibrationPhase = CalibrationPhase.PureTone;
                        goto case CalibrationPhase.PureTone;
                    }
				// The frequency is passed by value, so incrementing the index right after the call
				// does not affect the running check.
				ValidateOscillatorToneLevel(toneFrequencies[frequencyIndex], VALIDATION_TEST_LEVEL);
				frequencyIndex++;
				break;
            case CalibrationPhase.PureTone:
				if (frequencyIndex >= toneFrequencies.Length)
					{
						frequencyIndex = 0;
						calibrationPhase = CalibrationPhase.Narrowband;
						goto case CalibrationPhase.Narrowband;
					}
				ValidateToneLevel(toneFrequencies[frequencyIndex], VALIDATION_TEST_LEVEL);
				frequencyIndex++;
				break;
            case CalibrationPhase.Narrowband:
				if (frequencyIndex >= bandFrequencies.Length)
					{
						frequencyIndex = 0;
						calibrationPhase = CalibrationPhase.Broadband;
						goto case CalibrationPhase.Broadband;
					}
				ValidateNarrowbandLevel(bandFrequencies[frequencyIndex], VALIDATION_TEST_LEVEL);
				frequencyIndex++;
				break;
            case CalibrationPhase.Broadband:
                    // frequencyIndex is 0 on entry from Narrowband, so broadband runs once; the
                    // next completion sees 1 and finishes the channel through phase + 1.
                    if (frequencyIndex >= 1)
                    {
                        newPhase = phase + 1;
                    }
                    else
                    {
						ValidateBroadbandLevel(VALIDATION_TEST_LEVEL);
						frequencyIndex++;
					}
					break;
            default:
                Debug.LogError($"Unexpected Stimulus Phase: {phase}");
                errorText = $"Unexpected Stimulus Phase: {phase}";
                newPhase = Phase.DisplayError;
                break;
        }
    }

	/// <summary>
	/// Builds a 30 s oscillator presentation on the current channel. That is longer than a 5 s
	/// reading; the callers end it early with StopTone after measuring.
	/// </summary>
	private OscillatorPresentation GetOscillatorPresentation(double frequency, double attenuation)
	{
		return new OscillatorPresentation.Builder(frequency)
			.DurationMS(30000)
			.Attenuation(currentCalibrationChannel, attenuation)
			.Build();
	}
		
	/// <summary>
	/// Finds the oscillator attenuation that yields the target SPL for one frequency and HL level.
	/// It takes a noise floor and ceiling if they are unset, skips targets outside them, then
	/// plays, measures and adjusts until the reading is within tolerance or 120 s pass. Only a
	/// converged value is pushed, and every exit except cancellation sets completed.
	/// </summary>
	private async void MeasureOscillatorToneLevel(double frequency, double levelHL)
	{
		instructionsText.text = $"Measuring Osc. {frequency}Hz, {levelHL}dB";
		
		// Cleared before the first await, so Update cannot start another step while this one runs.
		completed = false;
        stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		double levelSPL;
		// The floor is read at this tone frequency and then reused for every level until the sweep
		// changes frequency.
		if (double.IsNaN(noiseFloorSPL))
		{
			// no stim is playing yet. Measure Noise Floor.
			levelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource.Token);
			noiseFloorSPL = levelSPL;
		}

		if (double.IsNaN(presentationCeilingSPL))
		{
            // Ceiling probe at 20 dB attenuation. The ceiling adds those 20 dB back to the reading
            // and is capped at 100; for example, a 68 dB SPL reading gives 88.
            await clipPlayer.PlayOscillatorStimulusAsync(
                new OscillatorPresentation.Builder(frequency)
                    .DurationMS(30000)
                    .Attenuation(currentCalibrationChannel, 20)
                    .Build());

			
			levelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true));
			presentationCeilingSPL = 20 + levelSPL;
			presentationCeilingSPL = Math.Min(presentationCeilingSPL, MAX_LEVEL_SPL);
			
			StopTone();
			// Waits 200 ms after stopping before the cancellation check and any further
			// presentation.
			await Task.Delay(200);
			// A null source (the run was ended) counts as cancelled, as does a requested cancel.
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}
		}
		
		double convergeTimeout = Time.time + CONVERGE_TIMEOUT;
		// Target SPL for this HL level and frequency from the Pod source. It drives both the range
		// check and convergence.
		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Pod, frequency, levelHL);
		// Skips a target that is not more than 5 dB above the floor or is above the ceiling. With
		// a floor of 30, a target of 34 gives 29 ≤ 30 and is skipped; a target of 92 with a
		// ceiling of 88 is also skipped.
		if (targetLevelSPL - MEASURE_SLM_TIME <= noiseFloorSPL || targetLevelSPL > presentationCeilingSPL)
		{
			Debug.Log($"Skipping {currentCalibrationChannel} Oscillator Tone {frequency}Hz, {levelHL}dB HL: Out Of Range ({noiseFloorSPL}, {presentationCeilingSPL})");
			completed = true;
			return;
		}

		Debug.Log($"Calibrating {currentCalibrationChannel} Oscillator Tone {frequency}Hz, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");

		// allow for measurement noise.
		double range = frequency < 8000.0 ? 1.01 : 1.02;
		
        // Starts from any earlier estimate for this channel; a NaN result gets the initial guess
        // inside the loop.
        double estimateAttenuation = AudiometricCalibration.EstimateOscillatorAttenuation(AudiometricCalibration.Source.Pod, frequency, levelHL, currentCalibrationChannel);
		bool converged = false;
        do
		{
			// Negative attenuation is read as more output than the Pod can give, so the level is
			// skipped without pushing a value.
			if (estimateAttenuation < 0)
			{
				Debug.LogWarning($"Skipping calibration of {frequency}Hz, {levelHL}dB HL because it exceeds output");
				completed = true;
				return;
			}
			
			// For NaN the initial guess is 100 − levelHL; for example, 60 dB HL starts at 40 dB
			// attenuation.
			if (double.IsNaN(estimateAttenuation))
			{
				// initial guess
				estimateAttenuation = 100.0 - levelHL;
			}
			
			var presentation = GetOscillatorPresentation(frequency, estimateAttenuation);
			await clipPlayer.PlayOscillatorStimulusAsync(presentation);  
			
			double measuredLevelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 

			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}

			// Tolerance is a ratio on the dB value. At a target of 75 dB SPL, 1.01 accepts about
			// 74.26 to 75.75, and 1.02 (at 8000 Hz and above) accepts about 73.53 to 76.5.
			if (measuredLevelSPL >= targetLevelSPL / range && measuredLevelSPL <= targetLevelSPL * range)
			{
				converged = true;
				break;
			}

			// Attenuation moves by the dB error. Reading 78 against a target of 75 adds 3 dB of
			// attenuation; reading 72 removes 3.
			estimateAttenuation += measuredLevelSPL - targetLevelSPL;
		}
		while (Time.time <= convergeTimeout);

		// A level that does not converge is skipped but still marked completed, so the sweep goes
		// on to the next level.
		if (!converged)
		{
			Debug.LogWarning($"Skipping calibration of osc {frequency}Hz, {levelHL}dB HL because it failed to converge");
			completed = true;
			return;
		}
		
		if (!double.IsNaN(estimateAttenuation))
		{
			Debug.Log($"Osc {frequency}Hz, {levelHL}dB HL -> Attenuation = {estimateAttenuation}");
			// Stored per HL level, frequency and channel for the Pod source.
			AudiometricCalibration.PushOscillatorCalibrationValue(levelHL, frequency, currentCalibrationChannel, estimateAttenuation);			
		}

		completed = true;
	}
	
	/// <summary>
	/// Same search as the oscillator version, but it scales calibrationToneStim.TargetRMS instead
	/// of attenuation. A skipped or non-converged level is left without a value and the sweep
	/// continues.
	/// </summary>
	private async void MeasureToneLevel(double frequency, double levelHL)
	{
        instructionsText.text = $"Measuring {frequency}Hz, {levelHL}dB";
		
		completed = false;
        stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		// Frequency and channel are set before any BuildStream, so the probe and every
		// presentation use them.
		calibrationToneStim.Frequency = frequency;
		calibrationToneStim.PresentationChannel = currentCalibrationChannel;
		double levelSPL;
		if (double.IsNaN(noiseFloorSPL))
		{
			// no stim is playing yet. Measure Noise Floor.
			levelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource.Token);
			
			noiseFloorSPL = levelSPL;
		}

		if (double.IsNaN(presentationCeilingSPL))
		{
			// The probe plays at a tenth of MAX_ALLOWED_RMS, about 0.112, and the ceiling again
			// adds 20 dB to the reading.
			calibrationToneStim.TargetRMS = 0.1 * MAX_ALLOWED_RMS;
			await clipPlayer.PlayStreamAsync(calibrationToneSound.BuildStream(), false);  
			
			levelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true));
			presentationCeilingSPL = 20 + levelSPL;
			presentationCeilingSPL = Math.Min(presentationCeilingSPL, MAX_LEVEL_SPL);
			
			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}
		}
		
		double convergeTimeout = Time.time + CONVERGE_TIMEOUT;
		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Pod, frequency, levelHL);
		if (targetLevelSPL - MEASURE_SLM_TIME <= noiseFloorSPL || targetLevelSPL > presentationCeilingSPL)
		{
			Debug.Log($"Skipping {currentCalibrationChannel} Tone {frequency}Hz, {levelHL}dB HL: Out Of Range ({noiseFloorSPL}, {presentationCeilingSPL})");
			completed = true;
			return;
		}

		Debug.Log($"Calibrating {currentCalibrationChannel} Tone {frequency}Hz, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");

		// allow for measurement noise.
		double range = frequency < 8000.0 ? 1.01 : 1.02;
		
        double estimateRMS = AudiometricCalibration.EstimateRMS(AudiometricCalibration.Source.Pod, AudiometricCalibration.CalibrationSet.Tone, frequency, levelHL, currentCalibrationChannel);
		bool converged = false;
        do
		{
			// Any estimate above the output limit ends the step, including one grown by the update
			// below on a later pass.
			if (estimateRMS > MAX_ALLOWED_RMS)
			{
				Debug.LogWarning($"Skipping calibration of {frequency}Hz, {levelHL}dB HL because it exceeds output");
				completed = true;
				return;
			}
			
			if (double.IsNaN(estimateRMS))
			{
				// initial guess
				const double maxVal = 0.03125;
				// The initial guess is 0.03125 at 91 dB HL, scaled by 20 dB per decade. 100 dB HL
				// gives about 0.088, and 71 dB HL gives 0.003125.
				estimateRMS = maxVal * Math.Pow(10, (levelHL - 91) / 20);
			}
			
			calibrationToneStim.TargetRMS = estimateRMS;
			await clipPlayer.PlayStreamAsync(calibrationToneSound.BuildStream(), false);  
			
			double measuredLevelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 

			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}

			if (measuredLevelSPL >= targetLevelSPL / range && measuredLevelSPL <= targetLevelSPL * range)
			{
				converged = true;
				break;
			}

			// RMS scales by the dB error as amplitude. Reading 70 against a target of 75
			// multiplies it by 10^(5/20), about 1.78; reading 81 multiplies it by about 0.50.
			estimateRMS *= Math.Pow(10, (targetLevelSPL - measuredLevelSPL) / 20);
		}
		while (Time.time <= convergeTimeout);

		if (!converged)
		{
			Debug.LogWarning($"Skipping calibration of {frequency}Hz, {levelHL}dB HL because it failed to converge");
			completed = true;
			return;
		}
		
		if (!double.IsNaN(estimateRMS))
		{
			Debug.Log($"{frequency}Hz, {levelHL}dB HL -> RMS = {estimateRMS}");
			// Stored in the Tone set for this HL level, frequency and channel.
			AudiometricCalibration.PushCalibrationValue(levelHL, AudiometricCalibration.CalibrationSet.Tone, frequency, currentCalibrationChannel, estimateRMS);			
		}

		completed = true;
	}
	
	/// <summary>
	/// Same search as MeasureToneLevel, using a band around the frequency and the meter's band
	/// reading instead of a tone reading.
	/// </summary>
	private async void MeasureNarrowbandLevel(double frequency, double levelHL)
	{
        instructionsText.text = $"Measuring Narrowband {frequency}Hz, {levelHL}dB";
        
		completed = false;
        stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		// The band spans ±1/6 octave below 8000 Hz and ±1/12 octave from 8000 Hz up. 1000 Hz gives
		// about 890.9–1122.5 Hz, and 8000 Hz gives about 7551–8476 Hz.
		double bandexp = (frequency < 8000) ? 1.0 / 6.0 : 1.0 / 12.0;
		double lowerFrequency = frequency / Math.Pow(2, bandexp);
		double upperFrequency = frequency * Math.Pow(2, bandexp);
		calibrationBandStim.CenterFrequency = frequency;
		calibrationBandStim.LowerFrequency = lowerFrequency;
		calibrationBandStim.UpperFrequency = upperFrequency;
		calibrationBandStim.PresentationChannel = currentCalibrationChannel;
		double levelSPL;
		// The noise floor and every reading use the same band edges, so the range check compares
		// like with like.
		if (double.IsNaN(noiseFloorSPL))
		{
			// no stim is playing yet. Measure Noise Floor.
			levelSPL = await soundLevelMeter.GetNarrowBandLevelSPL(lowerFrequency, upperFrequency, MEASURE_SLM_TIME, calibrationCancellationSource.Token); 
			noiseFloorSPL = levelSPL;
		}
		
		if (double.IsNaN(presentationCeilingSPL))
		{
			calibrationBandStim.TargetRMS = 0.1 * MAX_ALLOWED_RMS;
			await clipPlayer.PlayStreamAsync(calibrationBandSound.BuildStream(), false);  
			
			levelSPL = await soundLevelMeter.GetNarrowBandLevelSPL(lowerFrequency, upperFrequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
			presentationCeilingSPL = 20 + levelSPL;
			presentationCeilingSPL = Math.Min(presentationCeilingSPL, MAX_LEVEL_SPL);
			
			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}
		}
		
		double convergeTimeout = Time.time + CONVERGE_TIMEOUT;
		
		// The target is taken at the centre frequency, though the stimulus and reading cover the
		// whole band.
		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Pod, frequency, levelHL);	
		if (targetLevelSPL - MEASURE_SLM_TIME <= noiseFloorSPL || targetLevelSPL > presentationCeilingSPL)
		{
			Debug.Log($"Skipping {currentCalibrationChannel} Narrowband {frequency}Hz, {levelHL}dB HL: Out Of Range ({noiseFloorSPL}, {presentationCeilingSPL})");
			completed = true;
			return;
		}

		Debug.Log($"Calibrating {frequency}Hz, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");
		
		const double maxVal = 0.03125;
		// allow for measurement noise.
		double range = frequency < 8000.0 ? 1.01 : 1.02;
		
		// Calculate a starting point
        double estimateRMS = AudiometricCalibration.EstimateRMS(AudiometricCalibration.Source.Pod, AudiometricCalibration.CalibrationSet.Narrowband, frequency, levelHL, currentCalibrationChannel);
		// The starting point comes from the Narrowband set; NaN falls back to the same
		// 0.03125-based guess as the tone search.
		bool converged = false;
        do
		{
			if (estimateRMS > MAX_ALLOWED_RMS)
			{
				Debug.LogWarning($"Skipping calibration of {frequency}Hz, {levelHL}dB HL because it exceeds output");
				completed = true;
				return;
			}

			if (double.IsNaN(estimateRMS))
			{
				// initial guess
				estimateRMS = maxVal * Math.Pow(10, (levelHL - 91) / 20);
			}
			
			calibrationBandStim.TargetRMS = estimateRMS;
			await clipPlayer.PlayStreamAsync(calibrationBandSound.BuildStream(), false);  
			
			double measuredLevelSPL = await soundLevelMeter.GetNarrowBandLevelSPL(lowerFrequency, upperFrequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
			
			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}

			if (measuredLevelSPL >= targetLevelSPL / range && measuredLevelSPL <= targetLevelSPL * range)
			{
				converged = true;
				break;
			}

			// Same dB-to-amplitude update as the tone search: a reading 2 dB low multiplies the
			// RMS by about 1.26.
			estimateRMS *= Math.Pow(10, (targetLevelSPL - measuredLevelSPL) / 20);
		}
		while (Time.time <= convergeTimeout);

		if (!converged)
		{
			Debug.LogWarning($"Skipping calibration of {frequency}Hz, {levelHL}dB HL because it failed to converge");
			completed = true;
			return;
		}
		
		if (!double.IsNaN(estimateRMS))
		{
			AudiometricCalibration.PushCalibrationValue(levelHL, AudiometricCalibration.CalibrationSet.Narrowband, frequency, currentCalibrationChannel, estimateRMS);
		}
	
		completed = true;
	}

	/// <summary>
	/// Broadband version: a fixed 2000–14000 Hz band, one sweep of levels, and targets, estimates
	/// and stored values all keyed at 2000 Hz.
	/// </summary>
	private async void MeasureBroadbandLevel(double levelHL)
	{
        instructionsText.text = $"Measuring Broadband {levelHL}dB";

		completed = false;
		stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		// A NaN centre is set together with the fixed edges each time; the narrowband steps write
		// real values back before their own presentations.
		calibrationBandStim.CenterFrequency = double.NaN;
		calibrationBandStim.LowerFrequency = 2000.0;
		calibrationBandStim.UpperFrequency = 14000.0;
		calibrationBandStim.PresentationChannel = currentCalibrationChannel;
		double levelSPL;
		if (double.IsNaN(noiseFloorSPL))
		{
			// no stim is playing yet. Measure Noise Floor.
			levelSPL = await soundLevelMeter.GetBroadBandLevelSPL(MEASURE_SLM_TIME, calibrationCancellationSource.Token); 
			noiseFloorSPL = levelSPL;
		}
		
		if (double.IsNaN(presentationCeilingSPL))
		{
			calibrationBandStim.TargetRMS = 0.1 * MAX_ALLOWED_RMS;
			await clipPlayer.PlayStreamAsync(calibrationBandSound.BuildStream(), false);  

			levelSPL = await soundLevelMeter.GetBroadBandLevelSPL(MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
			presentationCeilingSPL = 20 + levelSPL;
			presentationCeilingSPL = Math.Min(presentationCeilingSPL, MAX_LEVEL_SPL);
			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}
		}
		double convergeTimeout = Time.time + CONVERGE_TIMEOUT;

		// The broadband target uses the 2000 Hz conversion, the same key under which the result is
		// stored.
		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Pod, 2000, levelHL);
		if (targetLevelSPL - MEASURE_SLM_TIME <= noiseFloorSPL || targetLevelSPL > presentationCeilingSPL)
		{
			Debug.Log($"Skipping {currentCalibrationChannel} Broadband, {levelHL}dB HL: Out Of Range ({noiseFloorSPL}, {presentationCeilingSPL})");
			completed = true;
			return;
		}
		
		// The same initial guess base as the other RMS searches. The tolerance below is fixed at
		// 1.01 because no frequency applies.
		const double maxVal = 0.03125;
		// allow for measurement noise.
		double range = 1.01;
		
		// Calculate a starting point
		double estimateRMS = AudiometricCalibration.EstimateRMS(AudiometricCalibration.Source.Pod, AudiometricCalibration.CalibrationSet.Broadband, 2000, levelHL, currentCalibrationChannel);
		bool converged = false;
		do
		{
			if (estimateRMS > MAX_ALLOWED_RMS)
			{
				Debug.LogWarning($"Skipping calibration of broadband, {levelHL}dB HL because it exceeds output");
				completed = true;
				return;
			}

			if (double.IsNaN(estimateRMS))
			{
				// initial guess
				estimateRMS = maxVal * Math.Pow(10, (levelHL - 91) / 20);
			}

			calibrationBandStim.TargetRMS = estimateRMS;
			await clipPlayer.PlayStreamAsync(calibrationBandSound.BuildStream(), false);  
			
			double measuredLevelSPL = await soundLevelMeter.GetBroadBandLevelSPL(MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
			
			StopTone();
			await Task.Delay(200);
			if (calibrationCancellationSource?.IsCancellationRequested ?? true)
			{
				errorText = "Failed to receive measurement from SLM";
				newPhase = Phase.DisplayError;
				return;
			}
			
			if (measuredLevelSPL >= targetLevelSPL / range && measuredLevelSPL <= targetLevelSPL * range)
			{
				converged = true;
				break;
			}

			// Same amplitude update: a reading 4 dB high multiplies the RMS by about 0.63.
			estimateRMS *= Math.Pow(10, (targetLevelSPL - measuredLevelSPL) / 20);
		}
		while (Time.time <= convergeTimeout);

		if (!converged)
		{
			Debug.LogWarning($"Skipping calibration of Broadband, {levelHL}dB HL because it failed to converge");
			completed = true;
			return;
		}
		
		if (!double.IsNaN(estimateRMS))
		{
			// Pushed under frequency 2000 in the Broadband set, matching the estimate lookup
			// above.
			AudiometricCalibration.PushCalibrationValue(levelHL, AudiometricCalibration.CalibrationSet.Broadband, 2000.0, currentCalibrationChannel, estimateRMS);
		}
	
		completed = true;
	}

	/// <summary>
	/// One-shot check of the stored oscillator calibration: it plays the attenuation the Custom
	/// source predicts, reads the level once and converts it back to HL. The attempted and achieved
	/// HL are pushed together, with no adjustment loop.
	/// </summary>
	private async void ValidateOscillatorToneLevel(double frequency, double levelHL)
	{
		instructionsText.text = $"Validating Osc {frequency}Hz, {levelHL}dB";

		completed = false;
		stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		calibrationToneStim.Frequency = frequency;
		calibrationToneStim.PresentationChannel = currentCalibrationChannel;

		// The target here is only logged; the check relies on the predicted attenuation.
		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Custom, frequency, levelHL);
		Debug.Log($"Validating {currentCalibrationChannel} Tone {frequency}Hz, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");

		// Calculate a starting point
		double expectedAttenuation = AudiometricCalibration.EstimateOscillatorAttenuation(AudiometricCalibration.Source.Custom, frequency, levelHL, currentCalibrationChannel);
		// A negative prediction is skipped with completed set, so the validation sweep moves on.
		if (expectedAttenuation < 0)
		{
			completed = true;
			Debug.LogWarning($"Skipping validation of {frequency}Hz, {levelHL}dB HL because it exceeds output");
			return;
		}
			
		var presentation = GetOscillatorPresentation(frequency, expectedAttenuation);
		await clipPlayer.PlayOscillatorStimulusAsync(presentation);  
			
		double levelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
		StopTone();
		await Task.Delay(200);
		if (calibrationCancellationSource?.IsCancellationRequested ?? true)
		{
			errorText = "Failed to receive measurement from SLM";
			newPhase = Phase.DisplayError;
			return;
		}
		
		// A NaN reading stores nothing, but the step still completes.
		if (!double.IsNaN(levelSPL))
		{
			// Converting the reading back to HL lets the summary compare it directly with the 80
			// dB HL that was attempted.
			double validatedLevelHL = AudiometricCalibration.GetLevelHL(AudiometricCalibration.Source.Custom, frequency, levelSPL);
			Debug.Log($"Osc {frequency}Hz, {levelHL}dB HL, Expected Attenuation = {expectedAttenuation} -> {validatedLevelHL}dB HL");
			AudiometricCalibration.PushOscillatorValidationValue(levelHL, frequency, currentCalibrationChannel, expectedAttenuation, validatedLevelHL);
		}

		completed = true;
	}
	
	/// <summary>
	/// Tone check: plays the RMS the Custom source predicts at the attempted level and stores the
	/// HL read back, once per frequency.
	/// </summary>
	private async void ValidateToneLevel(double frequency, double levelHL)
	{
		instructionsText.text = $"Validating {frequency}Hz, {levelHL}dB";

		completed = false;
		stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		calibrationToneStim.Frequency = frequency;
		calibrationToneStim.PresentationChannel = currentCalibrationChannel;

		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Custom, frequency, levelHL);
		Debug.Log($"Validating {currentCalibrationChannel} Tone {frequency}Hz, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");

		// Calculate a starting point
		double expectedRMS = AudiometricCalibration.EstimateRMS(AudiometricCalibration.Source.Custom, AudiometricCalibration.CalibrationSet.Tone, frequency, levelHL, currentCalibrationChannel);
		// Predictions above MAX_ALLOWED_RMS are skipped without presenting anything.
		if (expectedRMS > MAX_ALLOWED_RMS)
		{
			completed = true;
			Debug.LogWarning($"Skipping validation of {frequency}Hz, {levelHL}dB HL because it exceeds output");
			return;
		}
			
		calibrationToneStim.TargetRMS = expectedRMS;
		await clipPlayer.PlayStreamAsync(calibrationToneSound.BuildStream(), false);  
			
		double levelSPL = await soundLevelMeter.GetToneLevelSPL(frequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
		StopTone();
		await Task.Delay(200);
		if (calibrationCancellationSource?.IsCancellationRequested ?? true)
		{
			errorText = "Failed to receive measurement from SLM";
			newPhase = Phase.DisplayError;
			return;
		}

		if (!double.IsNaN(levelSPL))
		{
			double validatedLevelHL = AudiometricCalibration.GetLevelHL(AudiometricCalibration.Source.Custom, frequency, levelSPL);
			Debug.Log($"{frequency}Hz, {levelHL}dB HL, Expected RMS = {expectedRMS} -> {validatedLevelHL}dB HL");
			// Stores the attempted level, the expected RMS and the measured HL so
			// HandleValidationResults can compute the error.
			AudiometricCalibration.PushValidationValue(levelHL, AudiometricCalibration.CalibrationSet.Tone, frequency, currentCalibrationChannel, expectedRMS, validatedLevelHL);
		}

		completed = true;
	}
	
	/// <summary>
	/// Narrowband check using the same ±1/6 or ±1/12 octave band edges as calibration, so the
	/// readings match how the values were stored.
	/// </summary>
	private async void ValidateNarrowbandLevel(double frequency, double levelHL)
	{
		instructionsText.text = $"Validating Narrowband {frequency}Hz, {levelHL}dB";

		completed = false;
		stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		double bandexp = (frequency < 8000) ? 1.0 / 6.0 : 1.0 / 12.0;
		double lowerFrequency = frequency / Math.Pow(2, bandexp);
		double upperFrequency = frequency * Math.Pow(2, bandexp);
		calibrationBandStim.CenterFrequency = frequency;
		calibrationBandStim.LowerFrequency = lowerFrequency;
		calibrationBandStim.UpperFrequency = upperFrequency;
		calibrationBandStim.PresentationChannel = currentCalibrationChannel;

		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Custom, frequency, levelHL);
		Debug.Log($"Validating {frequency}Hz, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");

		// Calculate a starting point
		double expectedRMS = AudiometricCalibration.EstimateRMS(AudiometricCalibration.Source.Custom, AudiometricCalibration.CalibrationSet.Narrowband, frequency, levelHL, currentCalibrationChannel);
		if (expectedRMS > MAX_ALLOWED_RMS)
		{
			completed = true;
			Debug.LogWarning($"Skipping validation of {frequency}Hz, {levelHL}dB HL because it exceeds output");
			return;
		}
			
		calibrationBandStim.TargetRMS = expectedRMS;
		await clipPlayer.PlayStreamAsync(calibrationBandSound.BuildStream(), false);  
			
		// The reading covers the same band edges as the stimulus.
		double levelSPL = await soundLevelMeter.GetNarrowBandLevelSPL(lowerFrequency, upperFrequency, MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
		StopTone();
		await Task.Delay(200);
		if (calibrationCancellationSource?.IsCancellationRequested ?? true)
		{
			errorText = "Failed to receive measurement from SLM";
			newPhase = Phase.DisplayError;
			return;
		}

		if (!double.IsNaN(levelSPL))
		{
			double validatedLevelHL = AudiometricCalibration.GetLevelHL(AudiometricCalibration.Source.Custom, frequency, levelSPL);
			AudiometricCalibration.PushValidationValue(levelHL, AudiometricCalibration.CalibrationSet.Narrowband, frequency, currentCalibrationChannel, expectedRMS, validatedLevelHL);
		}

		completed = true;
	}
	
	/// <summary>
	/// Broadband check: the fixed 2000–14000 Hz band, with the prediction and HL conversion keyed
	/// at 2000 Hz as in calibration.
	/// </summary>
	private async void ValidateBroadbandLevel(double levelHL)
	{
        instructionsText.text = $"Validating Broadband {levelHL}dB";

		completed = false;
		stageTimer = Time.time + MEASURE_SLM_TIMEOUT;
		calibrationBandStim.CenterFrequency = double.NaN;
		calibrationBandStim.LowerFrequency = 2000.0;
		calibrationBandStim.UpperFrequency = 14000.0;
		calibrationBandStim.PresentationChannel = currentCalibrationChannel;

		double targetLevelSPL = AudiometricCalibration.GetLevelSPL(AudiometricCalibration.Source.Custom, 2000, levelHL);
		Debug.Log($"Validating Broadband, {levelHL}dB HL. ({targetLevelSPL}dB SPL)");
		
		// Calculate a starting point
		double expectedRMS = AudiometricCalibration.EstimateRMS(AudiometricCalibration.Source.Custom, AudiometricCalibration.CalibrationSet.Broadband, 2000, levelHL, currentCalibrationChannel);
		if (expectedRMS > MAX_ALLOWED_RMS)
		{
			completed = true;
			Debug.LogWarning($"Skipping validation of broadband, {levelHL}dB HL because it exceeds output");
			return;
		}

		calibrationBandStim.TargetRMS = expectedRMS;
		await clipPlayer.PlayStreamAsync(calibrationBandSound.BuildStream(), false);  
			
		double levelSPL = await soundLevelMeter.GetBroadBandLevelSPL(MEASURE_SLM_TIME, calibrationCancellationSource?.Token ?? new CancellationToken(true)); 
		StopTone();
		await Task.Delay(200);
		if (calibrationCancellationSource?.IsCancellationRequested ?? true)
		{
			errorText = "Failed to receive measurement from SLM";
			newPhase = Phase.DisplayError;
			return;
		}
		
		if (!double.IsNaN(levelSPL))
		{
			double validatedLevelHL = AudiometricCalibration.GetLevelHL(AudiometricCalibration.Source.Custom, 2000, levelSPL);
			// Pushed under 2000 Hz in the Broadband set, where HandleValidationResults reads
			// broadband points.
			AudiometricCalibration.PushValidationValue(levelHL, AudiometricCalibration.CalibrationSet.Broadband, 2000.0, currentCalibrationChannel, expectedRMS, validatedLevelHL);
		}

		completed = true;
	}
	
	/// <summary>
	/// Applies a pending transition. It sets the UI and state for newPhase, then commits it to
	/// phase and clears newPhase to MAX. An unknown value is logged and left pending without being
	/// committed.
	/// </summary>
	private void HandleNewPhase()
	{
		if (newPhase == Phase.MAX)
		{
			return;
		}
		switch (newPhase)
		{
			case Phase.Ready:
				instructionsText.text = "Press a button to initiate calibration";
				continueButton.interactable = true;
				continueButtonText.text = "Calibrate";
				// Validate is enabled only when a calibration profile exists.
				cancelButton.interactable = AudiometricCalibration.HasCalibrationProfile();
				cancelButtonText.text = "Validate";
				// Resets the mode to calibration; a Validate press sets it back to false after
				// this has run.
				fullCalibration = true;
				break;
			
			case Phase.ConnectPod:
				instructionsText.text = "Connect Pod";
				continueButton.interactable = true;
				continueButtonText.text = "Continue";
				cancelButton.interactable = true;
				cancelButtonText.text = "Cancel";
				comPortDropdown.transform.parent.gameObject.SetActive(true);
				break;
			
			case Phase.ConnectSLM:
				slmChannelDropdown.transform.parent.gameObject.SetActive(true);
				ipInputField.transform.parent.gameObject.SetActive(true);
				userNameInputField.transform.parent.gameObject.SetActive(true);
				passwordInputField.transform.parent.gameObject.SetActive(true);
				instructionsText.text = "Connect SLM and enter IP Address";
				continueButton.interactable = true;
				continueButtonText.text = "Continue";
				break;

			case Phase.ConnectingPod:
				instructionsText.text = "Connecting to Pod";
				comPortDropdown.transform.parent.gameObject.SetActive(false);
				break;
			
			case Phase.ConnectingSLM:
				instructionsText.text = "Connecting to SLM";
				slmChannelDropdown.transform.parent.gameObject.SetActive(false);
				ipInputField.transform.parent.gameObject.SetActive(false);
				userNameInputField.transform.parent.gameObject.SetActive(false);
				passwordInputField.transform.parent.gameObject.SetActive(false);
				break;
			
			case Phase.CalibrationSetupLeft:
			case Phase.ValidationSetupLeft:
				instructionsText.text = "Prepare Left (Black) headphone";
				continueButton.interactable = true;
				continueButtonText.text = "Continue";
				calibrationChannelText.transform.parent.gameObject.SetActive(true);
				calibrationChannelText.text = "Left";
				break;
			
			case Phase.CalibrationSetupRight:
			case Phase.ValidationSetupRight:
				instructionsText.text = "Prepare Right (Red) headphone";
				continueButton.interactable = true;
				continueButtonText.text = "Continue";
				calibrationChannelText.transform.parent.gameObject.SetActive(true);
				calibrationChannelText.text = "Right";
				break;

			case Phase.CalibrationComplete:
				// Finalizes results only on reaching this phase, then ends the run's token. The
				// modal's OK returns the panel to Ready.
				AudiometricCalibration.FinalizeCalibrationResults();
				instructionsText.text = "Complete";
				calibrationChannelText.transform.parent.gameObject.SetActive(false);
				continueButton.interactable = true;
				continueButtonText.text = "Continue";
				calibrationCancellationSource?.Cancel();
				calibrationCancellationSource?.Dispose();
				calibrationCancellationSource = null;
				ModalDialog.ShowCustomSimpleModal("Calibration Complete", "Calibration completed successfully.", "OK", "", "",
					_ => { newPhase = Phase.Ready; });
				break;
			
			case Phase.CalibrateLeft:
			case Phase.CalibrateRight:
				// Starts a channel: the sweep resets to Oscillator, index 0 and level 105.
				// completed is set true, so Update's switch below, already on the new phase, calls
				// PrepareNextMeasurement in this same frame.
				currentCalibrationChannel = newPhase == Phase.CalibrateLeft ? AudioChannel.Left : AudioChannel.Right;
				noiseFloorSPL = double.NaN;
				presentationCeilingSPL = double.NaN;
				calibrationPhase = CalibrationPhase.Oscillator;
				frequencyIndex = 0;
				stimulusLevel = 105;
				completed = true;
				break;
			
			case Phase.ValidateLeft:
			case Phase.ValidateRight:
					// Same channel start for validation, without a level because every check uses
					// VALIDATION_TEST_LEVEL.
					currentCalibrationChannel = newPhase == Phase.ValidateLeft ? AudioChannel.Left : AudioChannel.Right;
					noiseFloorSPL = double.NaN;
					presentationCeilingSPL = double.NaN;
					calibrationPhase = CalibrationPhase.Oscillator;
					frequencyIndex = 0;
					completed = true;
					break;

			case Phase.ValidationComplete:
				instructionsText.text = "Complete";
				calibrationChannelText.transform.parent.gameObject.SetActive(false);
				continueButton.interactable = true;
				continueButtonText.text = "Continue";
				calibrationCancellationSource?.Cancel();
				calibrationCancellationSource?.Dispose();
				calibrationCancellationSource = null;
				// Finalizes the validation results and shows their summary; the summary modal's OK
				// returns to Ready.
				HandleValidationResults(AudiometricCalibration.FinalizeValidationResults());
				break;
			
			// Shared exit for errors and user cancels. It ends the token, which stops pending
			// async steps, and drops calibration or validation results according to
			// fullCalibration.
			case Phase.DisplayError:
				Debug.LogError($"Unexpected Calibration Error: {errorText}");
				instructionsText.text = $"Calibration Error: {errorText}";
				continueButton.interactable = true;
				continueButtonText.text = "Finish";
				cancelButton.interactable = false;
				cancelButtonText.text = "Cancel";
				calibrationCancellationSource?.Cancel();
				calibrationCancellationSource?.Dispose();
				calibrationCancellationSource = null;
				if (fullCalibration)
                {
                    AudiometricCalibration.DropCalibrationResults(AudiometricCalibration.Source.Pod);
                }
                else
                {
                    AudiometricCalibration.DropValidationResults();
                }
				break;
			
			case Phase.MAX:
			default:
				Debug.LogError($"Unexpected New Calibration Phase: {phase}");
				return;
		}

		// Committed only after the setup above, so Update's polling always sees a phase whose UI
		// is ready.
		phase = newPhase;
		newPhase = Phase.MAX;
	}
	
	/// <summary>
	/// Summarizes validation as absolute dB differences between attempted and measured HL per ear.
	/// Pure tone and narrowband report an average and their worst point; broadband reports only an
	/// average. The OK button returns to Ready.
	/// </summary>
	private void HandleValidationResults(ValidationResults validationResults)
	{
		string worstPuretone = "";
		string averagePuretoneError = "";
		string worstNarrowband = "";
		string averageNarrowbandError = "";
		string averageBroadbandError = "";

		// maxError starts at 0, so a point must differ by more than 0 dB to be named worst; if no
		// point does, the worst text stays empty.
		double maxError = 0;
		double totalError = 0;
		int totalErrorCount = 0;
		foreach (ValidationFrequencyCollection.FrequencyValidationPoint frequency in validationResults.PureTone.Points)
		{
			foreach (ValidationFrequencyCollection.ValidationLevelCollection.ValidationPoint level in frequency.Levels.Points)
			{
				// A NaN level means that ear has no reading for this point, so it is left out of
				// both the maximum and the average.
				if (!double.IsNaN(level.LeftLevelHL))
				{
					// For example, attempted 80 and measured 78.5 give an error of 1.5 dB.
					double absoluteError = Math.Abs(level.AttemptedLevelHL - level.LeftLevelHL);
					if (absoluteError > maxError)
					{
						maxError = absoluteError;
						worstPuretone = $"Left {frequency.Frequency} Hz {level.AttemptedLevelHL}dB HL. {maxError}dB Delta";
					}

					totalError += absoluteError;
					totalErrorCount++;
				}
				if (!double.IsNaN(level.RightLevelHL))
				{
					double absoluteError = Math.Abs(level.AttemptedLevelHL - level.RightLevelHL);
					if (absoluteError > maxError)
					{
						maxError = absoluteError;
						worstPuretone = $"Right {frequency.Frequency} Hz {level.AttemptedLevelHL}dB HL. {maxError}dB Delta";
					}

					totalError += absoluteError;
					totalErrorCount++;
				}
			}
		}

		// Double division, so with no counted points 0/0 yields NaN and the text reads "NaNdB".
		averagePuretoneError = $"{totalError / totalErrorCount}dB";
		
		// The running totals are reset so narrowband is summarized on its own.
		totalError = 0;
		totalErrorCount = 0;
		maxError = 0;
		foreach (ValidationFrequencyCollection.FrequencyValidationPoint frequency in validationResults.Narrowband.Points)
		{
			foreach (ValidationFrequencyCollection.ValidationLevelCollection.ValidationPoint level in frequency.Levels.Points)
			{
				if (!double.IsNaN(level.LeftLevelHL))
				{
					double absoluteError = Math.Abs(level.AttemptedLevelHL - level.LeftLevelHL);
					if (absoluteError > maxError)
					{
						maxError = absoluteError;
						worstNarrowband = $"Left {frequency.Frequency} Hz {level.AttemptedLevelHL}dB HL. {maxError}dB Delta";
					}

					totalError += absoluteError;
					totalErrorCount++;
				}
				if (!double.IsNaN(level.RightLevelHL))
				{
					double absoluteError = Math.Abs(level.AttemptedLevelHL - level.RightLevelHL);
					if (absoluteError > maxError)
					{
						maxError = absoluteError;
						worstNarrowband = $"Right {frequency.Frequency} Hz {level.AttemptedLevelHL}dB HL. {maxError}dB Delta";
					}

					totalError += absoluteError;
					totalErrorCount++;
				}
			}
		}
		
		averageNarrowbandError = $"{totalError / totalErrorCount}dB";

		
		totalError = 0;
		totalErrorCount = 0;
		// Broadband points sit directly in a level collection with no frequency layer, and only
		// the average is reported.
		foreach (ValidationFrequencyCollection.ValidationLevelCollection.ValidationPoint level in validationResults.Broadband.Points)
		{
			if (!double.IsNaN(level.LeftLevelHL))
			{
				totalError += Math.Abs(level.AttemptedLevelHL - level.LeftLevelHL);
				totalErrorCount++;
			}
			if (!double.IsNaN(level.RightLevelHL))
			{
				totalError += Math.Abs(level.AttemptedLevelHL - level.RightLevelHL);
				totalErrorCount++;
			}
		}
		
		averageBroadbandError = $"{totalError / totalErrorCount}dB";
		
		// Closing the dialog sets newPhase to Ready, which the next Update applies.
		ModalDialog.ShowCustomSimpleModal("Validation Complete", $"Average Puretone Delta: {averagePuretoneError}\nAverage Narrowband Delta: {averageNarrowbandError}\nAverage Broadband Delta: {averageBroadbandError}\nWorst Puretone: {worstPuretone}\nWorst Narrowband: {worstNarrowband}", 
				"OK", "", "", _ => { newPhase = Phase.Ready; });
	}
	
	/// <summary>
	/// Checks only the dotted four-part form. Each of the four dot-separated parts must parse as an
	/// integer from 0 to 255; three parts or a part of 256 fails.
	/// </summary>
	private static bool VerifyIPAddress(string ipAddress)
	{
		// An IP is null or whitespace.
		if (string.IsNullOrWhiteSpace(ipAddress)) return false;
		
		// ip address is not separated by 3 periods.
		string[] tokens = ipAddress.Split('.');
		// Splitting on '.' gives four tokens only when there are exactly three dots.
		if (tokens.Length != 4) return false;
		
		// Each part of the IP address is not a valid unsigned byte.
		foreach (string val in tokens)
		{
			if (!int.TryParse(val, out int parsedVal)) return false;
			// Range check after parsing: a token such as "300" parses but is rejected here.
			if (parsedVal < 0 || parsedVal > 255) return false;
		}
		
		return true;
	}
}
