using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Runner.Executing
{
    /// <summary>
    /// Results are returned across domains by value. Any Metadata value must also be serializable,
    /// or the transfer fails.
    /// </summary>
    [Serializable]
    internal class ExecutorResult
    {
        /// <summary>
        /// Gets or sets the URI to the result at hand, can be null.
        /// </summary>
        public String Uri { get; set; }

        /// <summary>
        /// Gets or sets supplimentry information of the object, can be null.
        /// </summary>
        public Dictionary<String, Object> Metadata { get; set; }

        /// <summary>
        /// Gets or sets an indicator as to the result of the operation.
        /// </summary>
        /// <value>If <see langword="true"/>, indicates operation has succeeded.</value>
        public bool? OperationResult { get; set; }

        /// <summary>
        /// Returns a successful execution result.
        /// </summary>
        /// <returns>An instance of the <see cref="ExecutorResult"/> class, with <see cref="OperationResult"/> set to <see langword="true"/>.</returns>
        public static ExecutorResult Success()
        {
            // Uri and Metadata stay null here, so readers must handle null values.
            return new ExecutorResult
            {
                OperationResult = true,
            };
        }

        /// <summary>
        /// Returns a failed execution result.
        /// </summary>
        /// <param name="message">The failure message.</param>
        /// <returns>An instance of the <see cref="ExecutorResult"/> class, with <see cref="OperationResult"/> set to <see langword="false"/>.</returns>
        public static ExecutorResult Fail(string message)
        {
            // The message is stored under the ErrorMessage key. An OperationResult of null means
            // neither Success nor Fail was used, as with UriResult.
            return new ExecutorResult
            {
                OperationResult = false,
                Metadata = new Dictionary<String, Object>
                {
                    { ExecutorResultKeys.ErrorMessage, message }
                }
            };
        }
    }

    /// <summary>
    /// These strings are the Metadata keys readers look up. Changing one breaks lookups that use
    /// the old text.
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
