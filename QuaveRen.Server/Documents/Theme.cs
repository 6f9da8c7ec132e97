/*
 * A report theme: six accent colors, two dark and two light colors, and a major and a minor font.
 * Each is a plain string that nothing here parses or checks, and the theme file itself is the
 * document's content.
 */
using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A report theme: its colors and fonts; its content is the theme file.
    /// </summary>
    public sealed class Theme : Document
    {
        /// <summary>
        /// ResourceSetting.DefaultThemeId also marks a default theme, and nothing in this class
        /// keeps the two in step.
        /// </summary>
        public bool IsDefault { get; set; }

        public string Accent1 { get; set; }

        public string Accent2 { get; set; }

        public string Accent3 { get; set; }

        public string Accent4 { get; set; }

        public string Accent5 { get; set; }

        public string Accent6 { get; set; }

        public string Dark1 { get; set; }

        public string Dark2 { get; set; }

        public string Light1 { get; set; }

        public string Light2 { get; set; }

        public string MajorFontFamily { get; set; }

        /// <summary>
        /// Sizes, styles and weights are kept as strings, so this class accepts any text for them.
        /// </summary>
        public string MajorFontSize { get; set; }

        public string MajorFontStyle { get; set; }

        public string MajorFontWeight { get; set; }

        public string MinorFontFamily { get; set; }

        public string MinorFontSize { get; set; }

        public string MinorFontStyle { get; set; }

        public string MinorFontWeight { get; set; }
    }
}
