/*
 * Plays audio through a clip player that also drives the external pod when PodManager is
 * initialized. Ordinary streams are routed to the pod's audio input, with attenuation, filters and
 * unmuting set up before the stream is handed to the base player. Oscillator tones are produced by
 * the pod itself and tracked in oscillatorState: PlayOscillatorStimulusAsync sets Playing and an
 * end time, and Update calls EndOscillatorPlayback once that time passes. PlaybackEnded then moves
 * to Muting and starts a mute task, and Update moves to Stopped and raises the end notifier when
 * that task completes. IsPlaying covers both the base clip and any oscillator state other than
 * Stopped.
 */
using BGC.Audio;
using BGC.Mathematics;
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Stimuli.Pod
{
    public class PodAwareClipPlayer : BGCClipPlayer
    {
        // Enumerating the states for clarity in our internal state handling
        private enum OscillatorState
        {
            Playing,
            Muting,
            Stopped,
            MAX,    // For testing loops, please always keep this max so our loops function appropriately
        };
        // Internal tracking of the oscillator state so we can correctly update the player overall
        private OscillatorState oscillatorState = OscillatorState.Stopped;

        // Time when we should end the audiometry stimulus
        private float endStimulusTime = -1;
        /// <summary>
        /// Holds the pod mute started by PlaybackEnded; Update only checks it while the state is
        /// Muting.
        /// </summary>
        Task mutingTask;

        public override bool IsPlaying
        {
            get
            {
                return base.IsPlaying || IsOscillatorPlaying;
            }
        }
        public bool IsOscillatorPlaying
        {
            get
            {
                return oscillatorState != OscillatorState.Stopped;
            }
        }

        public override void PlayStream(IBGCStream stream, bool disposeWhenComplete = false)
        {
            if (PodManager.Initialized)
            {
                // With a pod, preparation needs awaited serial calls, so it runs in the background
                // and this method returns before the stream is prepared or started.
                _ = Task.Run(() => PlayStreamAsync(stream, disposeWhenComplete));
                Debug.Log("Should be using async version with Pod");
            }
            else
            {
                SetStream(stream, disposeWhenComplete);
                Play();
            }
        }

        public async Task PlayStreamAsync(IBGCStream stream, bool disposeWhenComplete = false)
        {
            await PrepareStreamAsync(stream, disposeWhenComplete);
            Play();
        }

        public async Task PrepareStreamAsync(IBGCStream stream, bool disposeWhenComplete = false)
        {
            // The loudest channel's RMS picks the scaling tier below; a NaN RMS skips all pod
            // setup, and the stream is set unchanged.
            double maxRMS = stream.GetChannelRMS().Max();

            if (PodManager.Initialized && !double.IsNaN(maxRMS))
            {
                await PodManager.SetSourceAsync(AudioChannel.Both, PodAudioSource.AudioInput);
                // We want to scale the stream to occupy 16 bits after it has gone through its initial processing.
                // These values assume we're using the value that is marked as 1.0 within the stream.
                if (maxRMS < Math.Pow(10.0, -3.0) / 32.0)
                {
                    // The scaling is just something that allows for a range of rms values before having to adapt
                    await PodManager.SetAttenuationAsync(AudioChannel.Both, 60.0);
                    // Scaling by 10^3 adds 60 dB in the samples while the pod removes 60 dB, so
                    // the output level is unchanged but the samples use more of the 16-bit range.
                    stream = stream.Scale(Math.Pow(10.0, 3.0));
                }
                else if (maxRMS < Math.Pow(10.0, -2.0) / 32.0)
                {
                    // Same pattern one tier up: a maxRMS of 1e-4 is not below 3.125e-5 but is
                    // below 3.125e-4, so it gets 40 dB and a 100x scale to 0.01.
                    await PodManager.SetAttenuationAsync(AudioChannel.Both, 40.0);
                    stream = stream.Scale(Math.Pow(10.0, 2.0));
                }
                else if (maxRMS < Math.Pow(10.0, -1.0) / 32.0)
                {
                    await PodManager.SetAttenuationAsync(AudioChannel.Both, 20.0);
                    stream = stream.Scale(Math.Pow(10.0, 1.0));
                }
                else
                {
                    // An RMS at or above 0.1/32 = 0.003125 is sent unscaled with no pod
                    // attenuation.
                    await PodManager.SetAttenuationAsync(AudioChannel.Both, 0.0);
                }

                // Entries are indexed by the AudioChannel values of Left and Right; a null entry
                // counts as no compromise, and PrepareFiltersAsync falls back to broadband
                // filtering for it.
                PresentationConstraints[] presentationConstraints = stream.GetPresentationConstraints().ToArray();
                if ((presentationConstraints[(int)AudioChannel.Left]?.compromise ?? false) || (presentationConstraints[(int)AudioChannel.Right]?.compromise ?? false))
                {
                    Debug.LogWarning("Presentation features are the result of a compromise of incompatible types.");
                }

                await PodManager.PrepareFiltersAsync(AudioChannel.Left, presentationConstraints[(int)AudioChannel.Left]);
                await PodManager.PrepareFiltersAsync(AudioChannel.Right, presentationConstraints[(int)AudioChannel.Right]);
                // Unmuting comes last, after the levels and filters are in place.
                await PodManager.SetMuteStateAsync(AudioChannel.Both, false);
            }

            // Runs with or without a pod; only the pod path may replace stream with a scaled copy.
            SetStream(stream, disposeWhenComplete);
        }

        public async Task PlayOscillatorStimulusAsync(OscillatorPresentation oscillatorPresentation)
        {
            if (!PodManager.Initialized)
            {
                Debug.LogError("Unable to play a pod stimulus - the pod is not initialized");
                return;
            }
            // Checked here so that GetTargetChannel, which throws when both stimuli are null, is
            // never reached with that case.
            if (oscillatorPresentation.LeftStimulus == null && oscillatorPresentation.RightStimulus == null)
            {
                Debug.LogError("Submitted fully null oscillator stimulus");
                return;
            }


            // Because the sine wave plays continuously, ensure the sine wave is silences before updating features on either ear
            AudioChannel targetedChannel = GetTargetChannel(oscillatorPresentation);
            // Only the ears being changed are muted, so an ear outside this presentation keeps its
            // current state.
            await PodManager.SetMuteStateAsync(targetedChannel, true);

            if (oscillatorPresentation.LeftStimulus != null)
            {
                await PodManager.SetPodOscillatorFeaturesAsync(
                    AudioChannel.Left,
                    oscillatorPresentation.Frequency,
                    oscillatorPresentation.LeftStimulus.Attenuation,
                    oscillatorPresentation.LeftStimulus.Pulsing,
                    oscillatorPresentation.PulsePresentTimeMS,
                    oscillatorPresentation.PulseMuteTimeMS
                );
            }

            if (oscillatorPresentation.RightStimulus != null)
            {
                await PodManager.SetPodOscillatorFeaturesAsync(
                    AudioChannel.Right,
                    oscillatorPresentation.Frequency,
                    oscillatorPresentation.RightStimulus.Attenuation,
                    oscillatorPresentation.RightStimulus.Pulsing,
                    oscillatorPresentation.PulsePresentTimeMS,
                    oscillatorPresentation.PulseMuteTimeMS
                );
            }


            // Because we silenced before setting the new values, set the volume back up
            await PodManager.SetMuteStateAsync(targetedChannel, false);

            // The end time is taken after all serial updates have completed, so the duration
            // counts from unmuting; a DurationMS of 3000 sets endStimulusTime to Time.time + 3.0
            // seconds.
            oscillatorState = OscillatorState.Playing;
            endStimulusTime = Time.time + (float)(0.001 * oscillatorPresentation.DurationMS);
        }

        void Update()
        {
            // Stopped needs no work, and Muting polls mutingTask instead of blocking, so each call
            // returns at once.
            switch (oscillatorState)
            {
                case OscillatorState.Playing:
                    if (Time.time > endStimulusTime)
                    {
                        EndOscillatorPlayback();
                    }
                    break;
                case OscillatorState.Muting:
                    // IsCompleted is also true when the mute task faulted or was cancelled, so the
                    // notifier still fires in those cases.
                    if (mutingTask.IsCompleted)
                    {
                        playbackEndedNotifier?.Invoke();
                        mutingTask = null;
                        oscillatorState = OscillatorState.Stopped;
                    }
                    break;
            }
        }
        
        private void EndOscillatorPlayback()
        {
            // Sets the state to Muting and mutes audio
            PlaybackEnded();

            // With the pod initialized, the state is Muting by now, so the notifier is left to
            // Update once the mute finishes.
            if (!IsOscillatorPlaying)
            {
                playbackEndedNotifier?.Invoke();
            }
        }

        public override void Stop(bool invoke = false)
        {
            // Clip playback takes precedence; the oscillator is only stopped when no clip is
            // playing.
            if (base.IsPlaying)
            {
                base.Stop(invoke);
            }
            else if (IsOscillatorPlaying)
            {
                PlaybackEnded();
                if (invoke && !IsOscillatorPlaying)
                {
                    playbackEndedNotifier?.Invoke();
                }
            }
        }
        protected override void PlaybackEnded()
        {
            base.PlaybackEnded();
            if (PodManager.Initialized)
            {
                // Mute and return to stopped state
                oscillatorState = OscillatorState.Muting;
                mutingTask = PodManager.SetMuteStateAsync(AudioChannel.Both, true);
            }            
        }

        /// <summary>
        /// Maps which stimuli are present to the channel that is muted and unmuted around the
        /// feature updates.
        /// </summary>
        private static AudioChannel GetTargetChannel(OscillatorPresentation oscillatorPresentation)
        {
            if (oscillatorPresentation.LeftStimulus != null && oscillatorPresentation.RightStimulus != null)
            {
                return AudioChannel.Both;
            }
            else if (oscillatorPresentation.LeftStimulus != null)
            {
                return AudioChannel.Left;
            }
            else if (oscillatorPresentation.RightStimulus != null)
            {
                return AudioChannel.Right;
            }
            else
            {
                throw new ArgumentException("OscillatorPresentation Left and Right stimulus were both null.");
            }
        }
    }
}
