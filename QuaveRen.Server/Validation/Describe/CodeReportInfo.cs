/*
 * Describes one report class found in an assembly: its full class name, a short display name,
 * whether it takes parameters, and its own validation result.
 */
namespace QuaveRen.Server.Validation.Describe
{
    using System;
    using System.Linq;
    using QuaveRen.Server.Errors;

    [Serializable]
    public sealed class CodeReportInfo : ItemInfo
    {
        public CodeReportInfo(string className, bool isParametrized, ValidationResult validationResult)
        {
            if (validationResult == null)
            {
                throw new ArgumentNullException("validationResult");
            }

            // The class name is checked because GetHumanReportName splits it to build Name.
            if (string.IsNullOrEmpty(className))
            {
                throw new ArgumentNullException("className");
            }

            ValidationResult = validationResult;
            ClassName = className;
            Name = GetHumanReportName(className);
            IsParametrized = isParametrized;
        }

        /// <summary>
        /// Keeps the text after the last dot: "Reports.Sales.Monthly" gives "Monthly". A name
        /// without dots is returned unchanged.
        /// </summary>
        private static string GetHumanReportName(string fullClassName)
        {
            return fullClassName.Split('.').Last();
        }

        public string Name { get; private set; }

        public string ClassName { get; private set; }

        public bool IsParametrized { get; private set; }

        public ValidationResult ValidationResult { get; private set; }
    }
}
