namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// Resource type by content.
    /// </summary>
    public enum ResourceType
    {
        /// <summary>
        /// Specified content is semantic model.
        /// </summary>
        SemanticModel,

        /// <summary>
        /// Specified content is semantic report.
        /// </summary>
        SemanticReport,

        /// <summary>
        /// Specified content is stryker report.
        /// </summary>
        StrykerReport,

        /// <summary>
        /// Specified content is freeform report.
        /// </summary>
        ActiveReport,

        /// <summary>
        /// Specified content is fully described Sectionreport class
        /// </summary>
        CodeBasedSectionReport,

        /// <summary>
        /// Specified content is theme.
        /// </summary>
        Theme,

        /// <summary>
        /// Specified content is style.
        /// </summary>
        Style,

        /// <summary>
        /// Specified data is a binary representation of a generic .NET assembly.
        /// </summary>
        Assembly,

        /// <summary>
        /// Specified data is a stylesheet.
        /// </summary>
        StyleSheet,
        Report = SemanticReport
    }
}
