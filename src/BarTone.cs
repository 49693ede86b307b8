/*
 * Three levels that pick the progress bar's colour in the timer window.
 */
namespace PowerpointTimeroverlay
{
    internal enum BarTone { Safe, Warning, Danger }
}
