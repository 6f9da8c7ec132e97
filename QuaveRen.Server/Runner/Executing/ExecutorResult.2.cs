/*
 * A serializable outcome passed back from executors. OperationResult is true for success, or false
 * for failure with the message stored under the ErrorMessage metadata key. Uri and other metadata
 * entries can carry further detail.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Runner.Executing
{
  [Serializable]
  internal class ExecutorResult
  {
    #region Properties

    public string Uri { get; set; }

    public Dictionary<string, object> Metadata { get; set; }

    /// <summary>
    /// Nullable, so null means neither factory method set it.
    /// </summary>
    public bool? OperationResult { get; set; }

    #endregion

    #region Methods

    public static ExecutorResult Success()
    {
      return new ExecutorResult
      {
        OperationResult = true
      };
    }

    public static ExecutorResult Fail(string message)
    {
      // Only Fail creates the metadata dictionary. A result from Success has null Metadata until a
      // caller assigns one.
      return new ExecutorResult
      {
        OperationResult = false,
        Metadata = new Dictionary<string, object> { { ExecutorResultKeys.ErrorMessage, message } }
      };
    }

    #endregion
  }

  /// <summary>
  /// Specialized class that stores keys currently used in <see cref="ExecutorResult.Metadata"/> dictionary
  /// </summary>
  internal class ExecutorResultKeys
  {
    public const string ErrorMessage = "ErrorMessage";
    public const string ReportName = "ReportName";
    public const string SnapshotId = "SnapshotId";
    public const string Parameters = "Parameters";
    public const string Distributed = "Distributed";
    public const string StreamLength = "StreamLength";
    public const string PreviewPages = "PreviewPages";
  }
}
