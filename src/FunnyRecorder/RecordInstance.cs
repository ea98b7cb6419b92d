/*
 * Wraps a SoundEffectInstance for playback and estimates the current playback position, because
 * the sound instance does not report one. A System.Threading.Timer ticks every 100 ms on a
 * thread-pool thread. Each tick advances Position by an amount scaled by Pitch and raises
 * PositionChanged. When the sound moves from playing to stopped, Position is reset and RecordEnded
 * is raised. Play, Pause, Resume and Stop switch a shared flag that makes ticks do nothing while
 * the instance is not meant to be tracked.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework.Audio;

namespace FunnyRecorder
{
    public class PositionChangedEventArgs
    {
        public TimeSpan Position { get; private set; }
  
        public PositionChangedEventArgs(TimeSpan position)
        {
            Position = position;
        }
    }

    public delegate void PositionChangedEventHandler(object sender, PositionChangedEventArgs e);

    public class RecordInstance
    {
        #region Data

        const int tickInterval = 100;

        #endregion

        #region Public methods

        public RecordInstance(SoundEffectInstance soundInstance, TimeSpan duration)
        {
            this.soundInstance = soundInstance;

            Duration = duration;
            Position = TimeSpan.Zero;

            TimerCallback tc = new TimerCallback(timerHandler);
            // The timer starts ticking right away, but timerStopped begins true, so ticks are
            // ignored until Play is called.
            timer = new Timer(tc, null, tickInterval, tickInterval);
        }

        // position operations

        private void timerHandler(Object stateInfo)
        {
            if(timerStopped)
            {
                return;
            }

            if (State == SoundState.Playing)
            {
                // Pitch shortens or lengthens the time covered by a tick. At Pitch 1.0 a tick adds
                // 100 + 100 = 200 ms. At 0.0 it adds 100 ms, at 0.5 it adds 125 ms, and at -1.0 it
                // adds 50 ms.
                double delay = 0.0;

                if(Pitch >= 1.0f)
                {
                    delay = tickInterval + Pitch * tickInterval;
                }
                else
                {
                    delay = tickInterval + Pitch * tickInterval / 2.0f;
                }


                Position += TimeSpan.FromMilliseconds(delay);

                PositionChanged?.Invoke(this, new PositionChangedEventArgs(Position));

                lastState = State;
            }
            else if(lastState == SoundState.Playing && State == SoundState.Stopped)
            {
                Position = TimeSpan.Zero;

                if (RecordEnded != null)
                {
                    RecordEnded(this, new EventArgs());
                }

                lastState = State;

                // Ticks are ignored from now on, but the timer itself keeps firing until Play or
                // Resume clears the flag.
                timerStopped = true;
            }
        }

        public event PositionChangedEventHandler PositionChanged;

        public event EventHandler RecordEnded;

        public void Play()
        {
            soundInstance.Play();

            // Resetting the due time makes the first estimated tick land one full interval after
            // playback begins.
            timer.Change(tickInterval, tickInterval);

            timerStopped = false;
        }

        public void Pause()
        {
            timerStopped = true;

            soundInstance.Pause();
        }

        public void Resume()
        {
            soundInstance.Resume();

            timer.Change(tickInterval, tickInterval);

            timerStopped = false;
        }

        public void Stop()
        {
            timerStopped = true;

            soundInstance.Stop();

            Position = TimeSpan.Zero;
        }

        #endregion

        #region Properties

        public TimeSpan Duration { get; private set; }

        public TimeSpan Position { get; private set; }

        public SoundState State => soundInstance.State;

        public float Pitch
        {
            get => soundInstance.Pitch;
            set => soundInstance.Pitch = value;
        }

        public float Volume
        {
            get => soundInstance.Volume;
            set => soundInstance.Volume = value;
        }

        #endregion

        #region Pivate Variables

        private SoundEffectInstance soundInstance;

        private Timer timer = null;
        private bool timerStopped = true;
        private SoundState lastState;

        #endregion
    }
}
