/*
 * Describes one pod oscillator tone: its frequency, total duration, pulse on and off times, and an
 * optional attenuation for each ear, all held in read-only fields. Instances come only from the
 * nested Builder. The builder takes the frequency first, then a timing call (DurationMS or Pulse),
 * then one or more level calls (LevelHL or Attenuation) per channel, and finally Build. Call order
 * matters: each level call copies the current pulsing flag into its new OscillatorStimulus, so
 * timing has to be set before levels. A channel with no level call stays null, and the player
 * treats a null channel as an ear it does not drive.
 */
using BGC.Audio;
using BGC.Audio.Audiometry;
using BGC.Mathematics;
using UnityEngine;

namespace Stimuli.Pod
{
    public class OscillatorPresentation
    {
        public readonly double Frequency;
        public readonly double DurationMS;
        public readonly int PulsePresentTimeMS;
        public readonly int PulseMuteTimeMS;
        public readonly OscillatorStimulus LeftStimulus;
        public readonly OscillatorStimulus RightStimulus;

        private OscillatorPresentation(double frequency, double durationMS, int pulsePresentTimeMS, int pulseMuteTimeMS,
            OscillatorStimulus leftStimulus, OscillatorStimulus rightStimulus)
        {
            this.Frequency = frequency;
            this.DurationMS = durationMS;
            this.PulsePresentTimeMS = pulsePresentTimeMS;
            this.PulseMuteTimeMS = pulseMuteTimeMS;

            this.LeftStimulus = leftStimulus;
            this.RightStimulus = rightStimulus;
        }

        public class Builder
        {
            double frequency;
            double durationMS;
            int pulsePresentTimeMS;
            int pulseMuteTimeMS;
            bool pulsing;

            OscillatorStimulus leftStimulus;
            OscillatorStimulus rightStimulus;

            public Builder(double frequency)
            {
                this.frequency = frequency;

                // By default, start with these values. Either call DurationMS or Pulse before calling Build to fix.
                durationMS = 0;
                // -1 marks the pulse times as unset; PodManager only sends pulse times above zero
                // to the pod.
                pulsePresentTimeMS = -1;
                pulseMuteTimeMS = -1;
                pulsing = false;

                // By default, the stimulus should not trigger anything -- await calls to LevelHL or Attenuation to compute
                leftStimulus = null;
                rightStimulus = null;
            }

            public OscillatorPresentation Build()
            {
                return new OscillatorPresentation(frequency, durationMS,
                    pulsePresentTimeMS, pulseMuteTimeMS,
                    leftStimulus, rightStimulus);
            }

            public Builder DurationMS(double durationMS)
            {
                // Switching to a fixed duration turns pulsing off for stimuli created after this
                // call, but keeps any pulse times already set.
                this.durationMS = durationMS;
                this.pulsing = false;
                return this;
            }

            /// <summary>
            /// Rounds to the nearest 10 ms and clamps to 200–10000 ms, so 333 becomes 330 and 150
            /// becomes 200; Math.Round sends halves to the even neighbour, so 245 becomes 240.
            /// </summary>
            static int FixPulseTimeMS(int pulseTimeMS)
            {
                return GeneralMath.Clamp((int)System.Math.Round(pulseTimeMS / 10.0), 20, 1000) * 10;
            }

            /// <summary>
            /// The duration covers whole present-mute cycles: Pulse(500, 500, 3) gives (500 + 500)
            /// * 3 = 3000 ms, while a pulseCount of 0 leaves durationMS at 0 and trips the check in
            /// the level calls.
            /// </summary>
            public Builder Pulse(int pulsePresentTimeMS, int pulseMuteTimeMS, int pulseCount)
            {
                this.pulsePresentTimeMS = FixPulseTimeMS(pulsePresentTimeMS);
                this.pulseMuteTimeMS = FixPulseTimeMS(pulseMuteTimeMS);

                // Computed so the number of present-mute sequences equals pulseCount
                this.durationMS = (this.pulsePresentTimeMS + this.pulseMuteTimeMS) * pulseCount;
                this.pulsing = true;

                return this;
            }

            public Builder LevelHL(AudioChannel channel, double levelHL)
            {
                // This check only logs; the stimulus is still created, so Build is not blocked
                // when the duration is 0.
                if (durationMS == 0)
                {
                    Debug.LogError("Must call DurationMS or Pulse before setting the left/right channel levels.");
                }

                if (channel == AudioChannel.Left || channel == AudioChannel.Both)
                {
                    // Converts the hearing level to a pod attenuation through the simulation
                    // calibration for this ear and frequency; a later call for the same channel
                    // replaces this stimulus.
                    leftStimulus = new OscillatorStimulus(
                        AudiometricCalibration.GetOscillatorAttenuation(levelHL, frequency, AudioChannel.Left, AudiometricCalibration.Source.Simulation),
                        pulsing
                    );
                }

                if (channel == AudioChannel.Right || channel == AudioChannel.Both)
                {
                    rightStimulus = new OscillatorStimulus(
                        AudiometricCalibration.GetOscillatorAttenuation(levelHL, frequency, AudioChannel.Right, AudiometricCalibration.Source.Simulation),
                        pulsing
                    );
                }

                return this;
            }

            public Builder Attenuation(AudioChannel channel, double attenuation)
            {
                if (durationMS == 0)
                {
                    Debug.LogError("Must call DurationMS or Pulse before setting the left/right channel levels.");
                }

                if (channel == AudioChannel.Left || channel == AudioChannel.Both)
                {
                    // Uses the raw attenuation for each selected ear as given, with no calibration
                    // lookup.
                    leftStimulus = new OscillatorStimulus(attenuation, pulsing);
                }

                if (channel == AudioChannel.Right || channel == AudioChannel.Both)
                {
                    rightStimulus = new OscillatorStimulus(attenuation, pulsing);
                }

                return this;
            }
        }
    }
}
