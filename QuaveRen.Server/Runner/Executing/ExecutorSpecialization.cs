/*
 * Describes which variant of executor a caller needs. The pool reuses only an executor whose flag
 * and assembly resource id both match. Default has the flag off and a null id.
 */
using System;

namespace QuaveRen.Server.Runner.Executing
{
  [Serializable]
  internal struct ExecutorSpecialization
  {
    public static ExecutorSpecialization Default
    {
      get { return new ExecutorSpecialization(); }
    }

    public bool ForCodeBasedReportRender { get; set; }

    public string AssemblyResourceId { get; set; }

    public bool Equals(ExecutorSpecialization other)
    {
      // Ids are compared with the invariant culture, and two null ids count as equal.
      return ForCodeBasedReportRender.Equals(other.ForCodeBasedReportRender) && string.Equals(AssemblyResourceId, other.AssemblyResourceId, StringComparison.InvariantCulture);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      return obj is ExecutorSpecialization && Equals((ExecutorSpecialization)obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // A null id contributes 0, which keeps equal values hashing alike.
        return (ForCodeBasedReportRender.GetHashCode() * 397) ^ (AssemblyResourceId != null ? AssemblyResourceId.GetHashCode() : 0);
      }
    }
  }
}
