using BGC;
using BGC.Audio;
using BGC.Audio.Audiometry;
using BGC.Mathematics;
using BGC.Settings;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Stimuli.Pod
{
    /**
     * Manages pod things and serial communication
     */
    public static class PodManager
    {
        /// <summary>
        /// Initialization means that the serial stream exists; it is null again after a failed
        /// initialization or after Release.
        /// </summary>
        public static bool Initialized
        {
            get
            {
                return podStream != null;
            }
        }
        static readonly Dictionary<String, PodKey> podKeyDeserializationDict = new Dictionary<String, PodKey>();
        static SerialPodStream podStream = null;

        public static string[] GetPorts()
        {
            // Simply returns the available serial ports so that the game can present all options to the user
            // Presumably the user will be able to pick out the appropriate port from there
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Does nothing if already connected, even when the port or baud rate differ. On failure or
        /// exception it disposes the stream, so Initialized stays false.
        /// </summary>
        public static async Task<bool> Initialize(string port, int baudRate = 19200)
        {
            if (Initialized)
            {
                return true;
            }

            // This method intializes the pod connection stuff
            PopulateDictionary();

            try
            {
                podStream = new SerialPodStream(port, baudRate, MessageReceived,
                    BaseSettingsMenu.GetSettingBool("PodLogging")
                );
                if (await podStream.Initialize())
                {
                    return true;
                }
                else
                {
                    podStream?.Dispose();
                    podStream = null;
                }
            }
            catch (Exception e)
            {
                Debug.Log($"Exception: {e}");
                podStream?.Dispose();
                podStream = null;
            }

            return false;
        }

        public static void Release()
        {
            if (podStream != null)
            {
                podStream.Dispose();
                podStream = null;
            }
        }

        public static void MessageReceived(string message)
        {
            Debug.Log("Pod Message: " + message);
        }
        /// <summary>
        /// Builds the reverse of TranslateKey over FirmwareVersion up to MAX. It fills only once,
        /// so repeat initializations do not add duplicate keys.
        /// </summary>
        private static void PopulateDictionary()
        {
            /* This method populates the dictionary that maps the encoded key string from the pod
             * to the PodKey enum value it stands for.
             * 
             * ex. We get LM as an incoming string from the pod, which encodes for LeftMute.
             * So we loop through every PodKey from FirmwareVersion up to (but not including) MAX
             * and add an entry from its translated string to the key itself.
             */
            if (podKeyDeserializationDict.Count > 0)
            {
                return;
            }

            for (PodKey podKey = PodKey.FirmwareVersion; podKey < PodKey.MAX; podKey++)
            {
                podKeyDeserializationDict.Add(TranslateKey(podKey), podKey);
            }
        }

        public static async Task DumpInfoAsync()
        {
            if (!Initialized)
            {
                return;
            }
            await podStream.DumpInfo();
        }

        public static async Task SetSourceAsync(AudioChannel channel, PodAudioSource source)
        {
            /* This method asynchronously changes the source on a singular channel (left or right) or both channels
             * Once the value of source is changed, the command is sent to the pod to update to that state.
             * 
             * <param name="PodAudioSource source">The source which should be used by the channel</param>
             * <param name="AudioChannel channel">The channel for which the source should be set</param>   
             */
            if (!Initialized)
            {
                return;
            }
            if (channel == AudioChannel.Left || channel == AudioChannel.Both)
            {
                if (podStream.LeftSource != source)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftSource, (int)source);
                }
            }
            if (channel == AudioChannel.Right || channel == AudioChannel.Both)
            {
                if (podStream.RightSource != source)
                {
                    await podStream.UpdateStateAsync(PodKey.RightSource, (int)source);
                }
            }
        }

        public static async Task SetPodOscillatorFeaturesAsync(AudioChannel channel, double frequency, double attenuation,
            bool pulse, int pulsePresentTimeMS, int pulseMuteTimeMS)
        {
            if (!Initialized)
            {
                return;
            }

            // Only send the sine wave frequency when it differs from the pod's current value
            if (podStream.SineFreq != frequency)
            {
                await podStream.UpdateStateAsync(PodKey.SineFreq, (int)frequency);
            }

            // The device uses 0.1 dB steps up to 1599: 35.26 dB becomes 353, and negative values
            // become 0.
            int roundedAttenuationValue = GeneralMath.Clamp((int)Math.Round(attenuation * 10.0), 0, 1599);

            if (channel == AudioChannel.Left || channel == AudioChannel.Both)
            {
                // Ensure no gain (might be added for some platforms...
                if (podStream.LeftPreampGain != 0)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftPreampGain, 0);
                }

                // Source
                if (podStream.LeftSource != PodAudioSource.Oscillator)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftSource, (int)PodAudioSource.Oscillator);
                }

                // Attenuation
                if (podStream.LeftAttenuation != roundedAttenuationValue)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftAttenuation, roundedAttenuationValue);
                }

                // Pulse
                if (podStream.LeftPulsing != pulse)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftPulsing, pulse);
                }

                // Frequency
                bool updatedFilterType = false;
                // Setting the filter type forces the frequency to be resent, even when the cached
                // frequency matches.
                if (podStream.LeftFilterType != (int)PodFilterType.Narrowband)
                {
                    updatedFilterType = true;
                    await podStream.UpdateStateAsync(PodKey.LeftFilterType, (int)PodFilterType.Narrowband);
                }
                if (updatedFilterType || (podStream.LeftFilterFreq != frequency))
                {
                    await podStream.UpdateStateAsync(PodKey.LeftFilterFreq, (int)frequency);
                }
            }
            if (channel == AudioChannel.Right || channel == AudioChannel.Both)
            {
                // Ensure no gain (might be added for some platforms...
                if (podStream.RightPreampGain != 0)
                {
                    await podStream.UpdateStateAsync(PodKey.RightPreampGain, 0);
                }

                // Source
                if (podStream.RightSource != PodAudioSource.Oscillator)
                {
                    await podStream.UpdateStateAsync(PodKey.RightSource, (int)PodAudioSource.Oscillator);
                }

                // Attenuation
                if (podStream.RightAttenuation != roundedAttenuationValue)
                {
                    await podStream.UpdateStateAsync(PodKey.RightAttenuation, roundedAttenuationValue);
                }

                // Pulse
                if (podStream.RightPulsing != pulse)
                {
                    await podStream.UpdateStateAsync(PodKey.RightPulsing, pulse);
                }

                // Frequency
                bool updatedFilterType = false;
                if (podStream.RightFilterType != (int)PodFilterType.Narrowband)
                {
                    updatedFilterType = true;
                    await podStream.UpdateStateAsync(PodKey.RightFilterType, (int)PodFilterType.Narrowband);
                }
                if (updatedFilterType || (podStream.RightFilterFreq != frequency))
                {
                    await podStream.UpdateStateAsync(PodKey.RightFilterFreq, (int)frequency);
                }
            }

            // Pulse present time state (short state)
            if (pulsePresentTimeMS > 0)
            {
                int fixedPresentTime = (int)Math.Round(pulsePresentTimeMS / 10.0);  // Convert into pod state values into 10ms bins for short state
                fixedPresentTime = GeneralMath.Clamp(fixedPresentTime, 20, 1000);
                if (podStream.PulsePresentTime != fixedPresentTime)
                {
                    await podStream.UpdateStateAsync(PodKey.PulsePresentTime, fixedPresentTime);
                }
            }
            // Pulse mute time state (short state)
            if (pulseMuteTimeMS > 0)
            {
                int fixedMuteTime = (int)Math.Round(pulseMuteTimeMS / 10.0);  // Convert into pod state values into 10ms bins for short state
                fixedMuteTime = GeneralMath.Clamp(fixedMuteTime, 20, 1000);
                if (podStream.PulseMuteTime != fixedMuteTime)
                {
                    await podStream.UpdateStateAsync(PodKey.PulseMuteTime, fixedMuteTime);
                }
            }
        }

        /// <summary>
        /// A null constraint means broadband. Tone and Narrowband both read constraints.frequency.
        /// </summary>
        public static async Task PrepareFiltersAsync(AudioChannel channel, PresentationConstraints constraints)
        {
            switch (constraints?.calibrationSet ?? AudiometricCalibration.CalibrationSet.Broadband)
            {
                case AudiometricCalibration.CalibrationSet.Tone:
                    await PrepareToneFilterAsync(channel, constraints.frequency);
                    break;
                case AudiometricCalibration.CalibrationSet.Narrowband:
                    await PrepareNarrowbandFilterAsync(channel, constraints.frequency);
                    break;
                case AudiometricCalibration.CalibrationSet.Broadband:
                    await PrepareBroadbandFilterAsync(channel);
                    break;
                case AudiometricCalibration.CalibrationSet.None:
                default:
                    // This line dereferences constraints; because null was mapped to Broadband
                    // above, it is non-null here.
                    Debug.LogError($"Unexpected CalibrationSet: {constraints.calibrationSet}");
                    await PrepareBroadbandFilterAsync(channel);
                    break;
            }
        }

        public static async Task PrepareToneFilterAsync(AudioChannel channel, double frequency)
        {
            if (!Initialized)
            {
                return;
            }

            int filterFreq = (int)frequency;
            if (channel == AudioChannel.Left || channel == AudioChannel.Both)
            {
                // Frequency
                bool updatedFilterType = false;
                if (podStream.LeftFilterType != (int)PodFilterType.HighPass)
                {
                    updatedFilterType = true;
                    await podStream.UpdateStateAsync(PodKey.LeftFilterType, (int)PodFilterType.HighPass);
                }
                if (updatedFilterType || (podStream.LeftFilterFreq != filterFreq))
                {
                    await podStream.UpdateStateAsync(PodKey.LeftFilterFreq, filterFreq);
                }
                // The tone path is the only one that sets -20 gain, in half-dB units (see
                // SetGainAsync), which is -10 dB.
                if (podStream.LeftPreampGain != -20) // For the high-pass filter
                {
                    await podStream.UpdateStateAsync(PodKey.LeftPreampGain, -20);
                }
            }

            if (channel == AudioChannel.Right || channel == AudioChannel.Both)
            {
                // Frequency
                bool updatedFilterType = false;
                if (podStream.RightFilterType != (int)PodFilterType.HighPass)
                {
                    updatedFilterType = true;
                    await podStream.UpdateStateAsync(PodKey.RightFilterType, (int)PodFilterType.HighPass);
                }
                if (updatedFilterType || (podStream.RightFilterFreq != filterFreq))
                {
                    await podStream.UpdateStateAsync(PodKey.RightFilterFreq, filterFreq);
                }
                if (podStream.RightPreampGain != -20) // For the high-pass filter
                {
                    await podStream.UpdateStateAsync(PodKey.RightPreampGain, -20);
                }
            }
        }

        public static async Task PrepareNarrowbandFilterAsync(AudioChannel channel, double frequency)
        {
            if (!Initialized)
            {
                return;
            }

            int filterFreq = (int)frequency;
            if (channel == AudioChannel.Left || channel == AudioChannel.Both)
            {
                // Frequency
                bool updatedFilterType = false;
                if (podStream.LeftFilterType != (int)PodFilterType.Narrowband)
                {
                    updatedFilterType = true;
                    await podStream.UpdateStateAsync(PodKey.LeftFilterType, (int)PodFilterType.Narrowband);
                }
                if (updatedFilterType || (podStream.LeftFilterFreq != filterFreq))
                {
                    await podStream.UpdateStateAsync(PodKey.LeftFilterFreq, filterFreq);
                }
                if (podStream.LeftPreampGain != 0)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftPreampGain, 0);
                }
            }

            if (channel == AudioChannel.Right || channel == AudioChannel.Both)
            {
                // Frequency
                bool updatedFilterType = false;
                if (podStream.RightFilterType != (int)PodFilterType.Narrowband)
                {
                    updatedFilterType = true;
                    await podStream.UpdateStateAsync(PodKey.RightFilterType, (int)PodFilterType.Narrowband);
                }
                if (updatedFilterType || (podStream.RightFilterFreq != filterFreq))
                {
                    await podStream.UpdateStateAsync(PodKey.RightFilterFreq, filterFreq);
                }
                if (podStream.RightPreampGain != 0)
                {
                    await podStream.UpdateStateAsync(PodKey.RightPreampGain, 0);
                }
            }
        }

        public static async Task PrepareBroadbandFilterAsync(AudioChannel channel)
        {
            if (!Initialized)
            {
                return;
            }

            if (channel == AudioChannel.Left || channel == AudioChannel.Both)
            {
                if (podStream.LeftFilterType != (int)PodFilterType.Bypass)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftFilterType, (int)PodFilterType.Bypass);
                }
                if (podStream.LeftPreampGain != 0)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftPreampGain, 0);
                }
            }
            if (channel == AudioChannel.Right || channel == AudioChannel.Both)
            {
                if (podStream.RightFilterType != (int)PodFilterType.Bypass)
                {
                    await podStream.UpdateStateAsync(PodKey.RightFilterType, (int)PodFilterType.Bypass);
                }
                if (podStream.RightPreampGain != 0)
                {
                    await podStream.UpdateStateAsync(PodKey.RightPreampGain, 0);
                }
            }
        }

        /// <summary>
        /// The value is clamped to 0..159.9 dB in 0.1 dB steps; for example, 60 dB is sent as 600.
        /// </summary>
        public static async Task SetAttenuationAsync(AudioChannel channel, double attenuation)
        {
            /* This method sets the attenuation to the incoming value, rounded to the nearest 0.1 dB.
             * 
             * The double value attenuation is multiplied by 10 and rounded, since the pod takes
             * attenuation in steps of 0.1 dB, and clamped to the pod's range. It then updates
             * the attenuation of the appropriate channels.
             */
            if (!Initialized)
            {
                return;
            }

            int roundedAttenuationValue = GeneralMath.Clamp((int)Math.Round(attenuation * 10.0), 0, 1599);

            Debug.Log($"Setting {channel} channel attenuation to {roundedAttenuationValue / 10.0}");
            // Compared against the cached device value; nothing is sent when it already matches.
            if (podStream.LeftAttenuation != roundedAttenuationValue)
            {
                if (channel == AudioChannel.Left || channel == AudioChannel.Both)
                {
                    // Need to mute before the attenuation change or we could feedback error
                    bool muted = podStream.LeftMute;
                    if (!muted)
                    {
                        await podStream.UpdateStateAsync(PodKey.LeftMute, true);
                    }

                    await podStream.UpdateStateAsync(PodKey.LeftAttenuation, roundedAttenuationValue);

                    if (!muted)
                    {
                        await podStream.UpdateStateAsync(PodKey.LeftMute, false);
                    }
                }
            }
            if (podStream.RightAttenuation != roundedAttenuationValue)
            {
                if (channel == AudioChannel.Right || channel == AudioChannel.Both)
                {
                    // Need to mute before the attenuation change or we could feedback error
                    bool muted = podStream.RightMute;
                    if (!muted)
                    {
                        await podStream.UpdateStateAsync(PodKey.RightMute, true);
                    }

                    await podStream.UpdateStateAsync(PodKey.RightAttenuation, roundedAttenuationValue);

                    if (!muted)
                    {
                        await podStream.UpdateStateAsync(PodKey.RightMute, false);
                    }
                }
            }
        }

        /// <summary>
        /// Only sends to ears whose cached mute state differs. There is no Initialized check, so
        /// podStream must exist.
        /// </summary>
        public static async Task SetMuteStateAsync(AudioChannel channel, bool mute)
        {
            /* This method mutes or unmutes audio for a given channel, depending on whether or not
             * the mute value is set to true or false. If the audio is already muted, it will update
             * the channel to be muted. Same applies for unmuting.
             * 
             * Incoming arg AudioChannel channel = the channel for which the audio state should be set
             * Incoming arg mute = must be true or false, and must always be set.
             */
            if (podStream.LeftMute != mute)
            {
                if (channel == AudioChannel.Left || channel == AudioChannel.Both)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftMute, mute);
                }
            }

            if (podStream.RightMute != mute)
            {
                if (channel == AudioChannel.Right || channel == AudioChannel.Both)
                {
                    await podStream.UpdateStateAsync(PodKey.RightMute, mute);
                }
            }
        }

        /// <summary>
        /// Synchronous variant of SetMuteStateAsync with the same rules; it also requires an
        /// initialized pod.
        /// </summary>
        public static void SetMuteState(AudioChannel channel, bool mute)
        {
            /* This method mutes or unmutes audio for a given channel, depending on whether or not
             * the mute value is set to true or false. If the audio is already muted, it will update
             * the channel to be muted. Same applies for unmuting.
             * 
             * This method's async counterpart is almost identical, except that it is asynchronous,
             * as required for negotiating the state change process with the pod.
             * 
             * Incoming arg AudioChannel channel = the channel for which the audio state should be set
             * Incoming arg mute = must be true or false, and must always be set.
             */
            if (podStream.LeftMute != mute)
            {
                if (channel == AudioChannel.Left || channel == AudioChannel.Both)
                {
                    podStream.UpdateState(PodKey.LeftMute, mute);
                }
            }

            if (podStream.RightMute != mute)
            {
                if (channel == AudioChannel.Right || channel == AudioChannel.Both)
                {
                    podStream.UpdateState(PodKey.RightMute, mute);
                }
            }
        }

        public static async Task SetGainAsync(AudioChannel channel, double gain)
        {
            /* This method sets the gain to the incoming value, rounded to the nearest 0.5.
             * EX. if a value of 1 was incoming, it would be set, but if a value of 1.2 was incoming, it would be rounded
             * to 1.0, as they are separated by a value of 0.5
             * 
             * This method takes in the double value gain, and multiplies it by 2, which allows the
             * need to round for magnitudes smaller than 0.5 dB gain to be dictated by what
             * the pod specifies. It then updates the gain of the appropriate channels.
             */
            if (!Initialized)
            {
                return;
            }

            // Gain uses half-dB units: 1.2 becomes 2 (1.0 dB) and 1.3 becomes 3 (1.5 dB).
            // Math.Round uses banker's rounding on .5.
            int roundedGainValue = (int)Math.Round(2 * gain);

            Debug.Log($"Setting {channel} channel gain to {roundedGainValue / 2.0}");
            if (podStream.LeftPreampGain != roundedGainValue)
            {
                if (channel == AudioChannel.Left || channel == AudioChannel.Both)
                {
                    await podStream.UpdateStateAsync(PodKey.LeftPreampGain, roundedGainValue);
                }
            }
            if (podStream.RightPreampGain != roundedGainValue)
            {
                if (channel == AudioChannel.Right || channel == AudioChannel.Both)
                {
                    await podStream.UpdateStateAsync(PodKey.RightPreampGain, roundedGainValue);
                }
            }
        }

        public static Task UpdatePodValueAsync(PodKey key, int value)
        {
            /* this method takes in a Podkey, being the serialized encoded enum, and an integer
             * value which is what we want to set for that podkey, as its an active state which takes
             * in an int.
             * 
             * The pod can only take the serialized encoded enum name, so that acts as the key to index
             * the correct spot in the pod when it receives our command.
             * 
             * EX: We want to set the state of LEFT MUTE * its encoded value 'LM' to true (as a int),
             * so we pass this in as updatePodvalueasync(PodKey.LeftMute (aka LM) , 1 (int value of true) 
             */

            if (!Initialized)
            {
                return Task.CompletedTask;
            }
            return podStream.UpdateStateAsync(key, value);
        }

        /// <summary>
        /// Each key maps to a two-letter code that must be unique, because PopulateDictionary uses
        /// Add and would throw on a duplicate.
        /// </summary>
        public static string TranslateKey(PodKey key)
        {
            /* This method translates the PodKey enumerated type, which contains
             * 33 values of type PodKey, which themselves are encodings, into a single
             * string value for further serialization to the pod.
             */
            switch (key)
            {
                case PodKey.FirmwareVersion:
                    return "FV";
                case PodKey.RightMute:
                    return "RM";
                case PodKey.LeftMute:
                    return "LM";
                case PodKey.RightPulsing:
                    return "RP";
                case PodKey.LeftPulsing:
                    return "LP";
                case PodKey.RightSource:
                    return "RS";
                case PodKey.LeftSource:
                    return "LS";
                case PodKey.RightAttenuation:
                    return "RA";
                case PodKey.LeftAttenuation:
                    return "LA";
                case PodKey.RightFilterType:
                    return "RT";
                case PodKey.LeftFilterType:
                    return "LT";
                case PodKey.RightPreampGain:
                    return "RG";
                case PodKey.LeftPreampGain:
                    return "LG";
                case PodKey.RightFilterFreq:
                    return "RF";
                case PodKey.LeftFilterFreq:
                    return "LF";
                case PodKey.SineFreq:
                    return "SF";
                case PodKey.MicSelect:
                    return "MS";
                case PodKey.MemoryStoreIndex:
                    return "MI";
                case PodKey.MemoryStoreValue:
                    return "MV";
                case PodKey.MemoryAutoIndex:
                    return "MA";
                case PodKey.SetSync:
                    return "SS";
                case PodKey.PulsePresentTime:
                    return "PP";
                case PodKey.PulseMuteTime:
                    return "PM";
                case PodKey.LowerAttenuationLimit:
                    return "LL";
                case PodKey.UpperAttenuationLimit:
                    return "UL";
                case PodKey.SineFreqCal:
                    return "SC";
                case PodKey.RightFreqCal:
                    return "RC";
                case PodKey.LeftFreqCal:
                    return "LC";
                case PodKey.RightVUMeter:
                    return "RV";
                case PodKey.LeftVUMeter:
                    return "LV";
                case PodKey.DialCount:
                    return "DC";
                case PodKey.KeysRead:
                    return "KR";
                case PodKey.DialReset:
                    return "DR";
                default:
                    Debug.LogError($"Unexpected Podkey: {key}");
                    // An unknown key becomes an empty code.
                    return "";
            }
        }
        /// <summary>
        /// Unknown codes return PodKey.MAX as an error sentinel; PopulateDictionary must have run
        /// first, or every lookup fails.
        /// </summary>
        public static PodKey TranslateKey(String key)
        {
            /* This method translates the two-character string key representation incoming from
             * the pod into its enumerated type equivalent, PodKey.
             */
            if (podKeyDeserializationDict.TryGetValue(key, out PodKey result))
            {
                return result;
            }
            Debug.LogError("Unexpected Podkey: " + key);
            return PodKey.MAX;
        }
    }
}
