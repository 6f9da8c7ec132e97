/*
 * Converts execution tasks and arbitrary objects into the forms sent over remoting. A task becomes
 * a Task contract carrying its id, accession code, auth token and a flat string dictionary
 * describing its definition. For render-report tasks, that dictionary also receives cache and
 * distribution settings from the task's policy. Generic objects are serialized to and from byte
 * arrays through binary-data extensions.
 */
using System.Collections.Generic;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Controller.Remoting
{
    internal static class TaskProviderExtension
    {
        public static Task ToDataContract(this Execution.ITask task)
        {
            return new Task(task.Id, task.AccessionCode, task.ToDefinitionDataContract(), task.AuthToken);
        }

        /// <summary>
        /// Any reference type is sent as the byte array from ToBinaryData, and FromDataContract
        /// below is the matching inverse.
        /// </summary>
        public static byte[] ToDataContract<T>(this T obj) where T : class
        {
            return obj.ToBinaryData();
        }

        public static T FromDataContract<T>(this byte[] data) where T : class
        {
            return data.FromBinaryData<T>();
        }

        private static Dictionary<string, string> ToDefinitionDataContract(this Execution.ITask task)
        {
            var def = task.GetTaskDefinition();
            var rrTask = def as Implementation.RenderReportTask;
            // The definition's own properties form the base dictionary, and every further key is
            // appended to it.
            var ret = def.GetProperties();
            // Only RenderReportTask definitions get cache and distribution keys, and other
            // definitions return their properties unchanged.
            if (rrTask != null)
            {
                var policy = task.GetTaskPolicy();
                if (policy?.CachePolicy != null)
                {
                    // Dictionary.Add throws on a duplicate key, so none of these keys may already
                    // be among the definition's properties.
                    ret.Add("CacheItemPriority", policy.CachePolicy.Priority.ToString());
                    if (policy.CachePolicy.Expiration is Implementation.Expiration exp)
                    {
                        // The absolute expiration is converted to UTC and written in the
                        // round-trip "O" format with invariant culture, so it parses back to the
                        // same instant whatever the server culture.
                        ret.Add("AbsoluteExpiration", exp.Absolute.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                        ret.Add("SlidingExpiration", exp.Sliding.ToString());
                    }

                }
                if (policy?.TaskDistribution != null)
                {
                    // Methods are flattened into indexed keys after a count key; e.g. the second
                    // method's type is stored under TaskDistribution[1].Type.
                    ret.Add("TaskDistribution.Count", policy.TaskDistribution.Methods.Length.ToString());
                    for (var i = 0; i < policy.TaskDistribution.Methods.Length; i++)
                    {
                        var header = $"TaskDistribution[{i}]";
                        if (policy.TaskDistribution.Methods[i] is Implementation.TaskEMailDistributiveMethod email)
                        {
                            ret.Add($"{header}.Type", "EMail");
                            ret.Add($"{header}.To", email.To);
                            ret.Add($"{header}.Subject", email.Subject);
                            ret.Add($"{header}.MessageBody", email.MessageBody);
                            ret.Add($"{header}.AsLink", System.Convert.ToString(email.AsLink));
                            ret.Add($"{header}.AsAttachment", System.Convert.ToString(email.AsAttachment));
                            ret.Add($"{header}.BaseUri", email.BaseUri);
                            ret.Add($"{header}.AttachmentTemplate", email.AttachmentTemplate);
                        }
                        // A method that is neither email nor file share adds no keys, which leaves
                        // its index absent even though the count includes it.
                        if (policy.TaskDistribution.Methods[i] is Implementation.TaskFileShareDistributiveMethod fileShare)
                        {
                            ret.Add($"{header}.Type", "FileShare");
                            ret.Add($"{header}.ExtensionBehavior", fileShare.ExtensionBehavior.ToString());
                            ret.Add($"{header}.ExistingBehavior", fileShare.ExistingBehavior.ToString());
                            ret.Add($"{header}.FileName", fileShare.FileName);
                            ret.Add($"{header}.Password", fileShare.Password);
                            ret.Add($"{header}.Path", fileShare.Path);
                            ret.Add($"{header}.User", fileShare.User);
                        }
                    }
                }
            }
            return ret;
        }

    }
}
