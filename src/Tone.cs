/*
 * Names the visual states the overlay's time can take.
 */
namespace PowerpointTimeroverlay
{
    internal enum Tone { Idle, Stopped, Running, Paused, Over, Demo }
}
