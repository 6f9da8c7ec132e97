/*
 * Adds an evaluation banner to a report definition by growing its page footer and placing a red
 * text box below whatever the footer already held. A footer of zero height is created first if the
 * report has none, and the footer is set to print on the first and last pages.
 */
using System;
using GrapeCity.QuaveRen.Expressions;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;
using GrapeCity.QuaveRen.Extensibility.Definition.Components;
using GrapeCity.QuaveRen.PageReportModel;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal static class EvaluationHelper
    {
        /// <summary>
        /// Default page width to use when the PageWidth property is not set (= 8.5 inches).
        /// </summary>
        private static readonly Length DefaultPageWidth = new Length("8.5in");

        public static void DrawEvaluationBanner(Report report)
        {
            // Uses 1440 twips per inch, so 0.6 inches becomes 864 twips.
            Func<float, Length> inchesToLength = f => Length.FromTwips(f * 1440);

            var footer = report.PageFooter ?? (report.PageFooter = new PageHeaderFooter {Height = inchesToLength(0)});
            var currentHeight = footer.Height;

            footer.Height += inchesToLength(0.6f);
            footer.PrintOnFirstPage = footer.PrintOnLastPage = true;

            // With an undefined page width and margins of 1 inch on each side, the banner is 8.5 −
            // 2 = 6.5 inches wide.
            var desPageWidth = report.PageWidth.IsUndefined ? DefaultPageWidth : report.PageWidth;

            var textBox = new TextBox
            {
                Name = "TextBoxEval",
                Value = ExpressionInfo.FromString(Resources.SR.EvaluationBannerText),
                Height = inchesToLength(0.6f),
                Style =
                {
                    Color = ExpressionInfo.FromString("Red"),
                    FontFamily = ExpressionInfo.FromString("Arial"),
                    FontSize = ExpressionInfo.FromString("9pt")
                },
                Left = inchesToLength(0),
                Top = inchesToLength(currentHeight.ToInches()),
                Width = desPageWidth - (report.LeftMargin + report.RightMargin),
            };
            report.PageFooter.ReportItems.Add(textBox);
        }
    }
}
