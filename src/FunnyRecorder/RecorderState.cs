/*
 * Lists the recorder's phases: idle, recording, ready to play, playing, and the paused form of
 * each activity.
 */
namespace FunnyRecorder
{
    public enum RecorderState
    {
        Init, Recording, RecordingPause, CanPlay, Playing, PlayingPause 
    }
}
