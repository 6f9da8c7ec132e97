namespace QuaveRen.Server.Validation.Describe
{
    using System.Collections.Generic;
    using System.Linq;
    using QuaveRen.Server.Errors;

    [System.Serializable]
    public sealed class AssemblyInfo : ItemInfo
    {
        internal AssemblyInfo(string name, IEnumerable<CodeReportInfo> reports, ValidationResult validation)
        {
            if (reports == null)
            {
                throw new System.ArgumentNullException("reports");
            }

            Name = name;
            Reports = reports.ToList().AsReadOnly();
            ValidationResult = validation;
        }

        public string Name { get; private set; }

        public IList<CodeReportInfo> Reports { get; private set; }

        public ValidationResult ValidationResult { get; private set; }
    }
}
