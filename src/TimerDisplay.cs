namespace PowerpointTimeroverlay
{
    /// <summary>What the overlay shows; Progress null means no bar.</summary>
    internal class TimerDisplay
    {
        public string Time = string.Empty;
        public Tone Tone;
        public string Caption = string.Empty;
        public string Message = string.Empty;
        public bool Blink;
        public string Secondary = string.Empty;
        public double? Progress;
        public BarTone BarTone;
    }
}
