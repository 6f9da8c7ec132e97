namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// What a printer can do, as reported to clients choosing print settings.
    /// </summary>
    public sealed class PrinterOptions
    {
        public bool CanDuplex { get; set; }

        public int LandscapeAngle { get; set; }

        public int MaximumCopies { get; set; }

        public bool SupportsColor { get; set; }

        public string[] PaperSizes { get; set; }

        public string[] PaperSources { get; set; }

        public bool IsDefault { get; set; }
    }
}
