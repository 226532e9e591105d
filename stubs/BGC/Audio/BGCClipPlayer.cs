// Stand-in for the BGC tools' clip player (BGC.Audio.BGCClipPlayer). There is no sound device: the
// stream it plays is kept as what the game outputs (the sound level meter stand-in reads it), and
// a finite stream ends after its duration.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BGC.Audio
{
    public class BGCClipPlayer : MonoBehaviour
    {
        private static readonly List<BGCClipPlayer> players = new List<BGCClipPlayer>();

        private IBGCStream stream;
        private bool playing;
        private float endTime;

        protected Action playbackEndedNotifier;

        public BGCClipPlayer()
        {
            lock (players)
                players.Add(this);
        }

        /// <summary>The streams being played now, by every player: what the game outputs.</summary>
        internal static IBGCStream[] PlayingStreams()
        {
            lock (players)
                return players.Where(p => p.playing && p.stream != null).Select(p => p.stream).ToArray();
        }

        public virtual bool IsPlaying => playing;

        public IBGCStream Stream => stream;

        public void SetPlaybackEndedNotifier(Action notifier) => playbackEndedNotifier = notifier;

        public virtual void PlayStream(IBGCStream stream, bool disposeWhenComplete = false)
        {
            SetStream(stream, disposeWhenComplete);
            Play();
        }

        public void SetStream(IBGCStream stream, bool disposeWhenComplete = false)
        {
            playing = false;
            this.stream = stream;
            stream?.Reset();
        }

        public void Play()
        {
            if (stream == null)
                return;
            endTime = (float)(Time.time + stream.Duration());
            playing = true;
        }

        public virtual void Stop(bool invoke = false)
        {
            if (!playing)
                return;
            playing = false;
            if (invoke)
                playbackEndedNotifier?.Invoke();
        }

        /// <summary>Called when the stream has played to its end.</summary>
        protected virtual void PlaybackEnded() => playing = false;

        public void Clear()
        {
            playing = false;
            stream = null;
        }

        internal override void EngineTick()
        {
            if (playing && Time.time >= endTime)
            {
                PlaybackEnded();
                if (!IsPlaying)
                    playbackEndedNotifier?.Invoke();
            }
        }
    }
}
