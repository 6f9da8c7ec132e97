/*
 * Checks a submitted policy against the shared policy template, one section at a time: the
 * schedule, the distribution, the cache policy and the journal entry. Each section validator
 * builds a list of ValidationCheck entries, and ProcessValidationChecks runs them. A check
 * compares the policy's value with the template's only when the template actually sets that value,
 * so a blank template field leaves the policy free to choose. Errors are collected as resource
 * strings and merged upward into a single ValidationResult. Any error marks the result as fatal.
 */
using System;
using System.Collections;
using System.Linq;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Errors;
using QuaveRen.Server.ReportServices.Contracts.Policy;
using QuaveRen.Server.ReportServices.Resources;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Storage;
using CachePolicy = QuaveRen.Server.Storage.CachePolicy;

namespace QuaveRen.Server.ReportServices.Servicing
{
	internal class SchedulePolicyValidator
	{
		/// <summary>
		/// The four section results are merged in a fixed order, so the error list reads schedule,
		/// distribution, cache, journal.
		/// </summary>
		public ValidationResult Validate(Policy policy, SharedPolicyTemplateData templateData)
		{
			var result = new ValidationResult();
			result.MergeWith(ValidateSchedule(policy.Schedule, templateData.RecurrenceSet));
			result.MergeWith(ValidateDistribution(policy.Distribution, templateData.DistributionMethod));
			result.MergeWith(ValidateCachePolicy(policy.CachePolicy, templateData.CachePolicy));
			result.MergeWith(ValidateJournalEntry(policy.JournalEntry, templateData.RenderingFormat));

			// The flag is recomputed from the merged error count, whatever flags the section
			// results carried, so a single error from any section makes the whole result fatal.
			result.HasFatalErrors = result.Errors.Count > 0;

			return result;
		}

		private static ValidationResult ValidateSchedule(Schedule policySchedule, RecurrenceSet templateRecurrenceSet)
		{
			var result = new ValidationResult();

			// A missing schedule, recurrence set or rule array is reported and returns at once, so
			// the check below never dereferences null policy values.
			if (policySchedule?.RecurrenceSet == null || policySchedule.RecurrenceSet.RecurrenceRules == null)
			{
				result.Errors.Add(SR.PolicyValidationError_ScheduleSettingsIsNotProvided);
				return result;
			}

			var checks = new[]
			{
				new ValidationCheck
				{
					GetValue = x => ((RecurrenceSet)x).RecurrenceRules,
					GetTemplateValue = x => ((RecurrenceSet)x).RecurrenceRules,
					IsSpecified = x => true,
					AreEqual = (x, y) => CompareArrays((RecurrenceRule[])x, (RecurrenceRule[])y, (left, right) => true),
					Error = SR.PolicyValidationError_ScheduleSettingsHasIncorrectFormat
				}
			};

			result.MergeWith(ProcessValidationChecks(checks, policySchedule.RecurrenceSet, templateRecurrenceSet));
			return result;
		}

		private static ValidationResult ValidateDistribution(DistributionMethod policyDistribution, DistributionMethod templateDistribution)
		{
			var result = new ValidationResult();

			// A missing policy distribution is reported with the same "not provided" message used
			// for the schedule.
			if (policyDistribution == null)
			{
				result.Errors.Add(SR.PolicyValidationError_ScheduleSettingsIsNotProvided);
				return result;
			}

			// With no template distribution, no distribution check runs and any policy
			// distribution is accepted.
			if (templateDistribution != null)
			{
				var emailDistribution = policyDistribution as EMailDistribution;
				var templateEmailDistribution = templateDistribution as EMailDistribution;

				if (emailDistribution != null && templateEmailDistribution != null)
				{
					result.MergeWith(ValidateEmailDistribution(emailDistribution, templateEmailDistribution));
				}
				else
				{
					// This branch is also reached when only one side is e-mail. For example, an
					// e-mail policy against a file-share template fails both type pairings and
					// gets the "differs" error.
					var fileShareDistribution = policyDistribution as FileShareDistribution;
					var templateFileShareDistribution = templateDistribution as FileShareDistribution;

					if (fileShareDistribution != null && templateFileShareDistribution != null)
					{
						result.MergeWith(ValidateFileShareDistribution(fileShareDistribution, templateFileShareDistribution));
					}
					else
					{
						result.Errors.Add(SR.PolicyValidationError_ProvidedDistributionDiffersFromTemplate);
					}
				}
			}

			return result;
		}

		private static ValidationResult ValidateEmailDistribution(EMailDistribution policyEmailDistribution, EMailDistribution templateEmailDistribution)
		{
			var result = new ValidationResult();

			var checks = new[]
			{
				new ValidationCheck
				{
					GetValue = x => ((EMailDistribution)x).Subject,
					GetTemplateValue = x => ((EMailDistribution)x).Subject,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedEmailSubjectDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((EMailDistribution)x).MessageBody,
					GetTemplateValue = x => ((EMailDistribution)x).MessageBody,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedEmailBodyDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => new[]{((EMailDistribution)x).AsAttachment, ((EMailDistribution)x).AsLink},
					GetTemplateValue = x => new[]{((EMailDistribution)x).AsAttachment, ((EMailDistribution)x).AsLink},
					IsSpecified = x => ((bool[])x)[0] || ((bool[])x)[1],
					AreEqual = (x, y) => ((bool[])x).SequenceEqual(((bool[])y)),
					Error = SR.PolicyValidationError_ProvidedEmailDeliveryMethodDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((EMailDistribution)x).To,
					GetTemplateValue = x => ((EMailDistribution)x).To,
					IsSpecified = x => x != null,
					AreEqual = (x, y) => CompareArrays((string[])x, (string[])y, null),
					Error = SR.PolicyValidationError_ProvidedEmailToDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((EMailDistribution)x).AttachmentTemplate,
					GetTemplateValue = x => ((EMailDistribution)x).AttachmentTemplate,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedAttachmentTemplateDiffersFromTemplate
				}
			};

			result.MergeWith(ProcessValidationChecks(checks, policyEmailDistribution, templateEmailDistribution));
			return result;
		}

		private static ValidationResult ValidateFileShareDistribution(FileShareDistribution policyFileShareDistribution, FileShareDistribution templateFileShareDistribution)
		{
			var result = new ValidationResult();

			var checks = new[]
			{
				new ValidationCheck
				{
					GetValue = x => ((FileShareDistribution)x).FileName,
					GetTemplateValue = x => ((FileShareDistribution)x).FileName,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedFileShareFileNameDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((FileShareDistribution)x).ExistingBehavior,
					GetTemplateValue = x => ((FileShareDistribution)x).ExistingBehavior,
					IsSpecified = x => !Equals(x, ExistingFileBehavior.Ignore),
					AreEqual = (x, y) => CompareExistingBehaviors((ExistingFileBehavior)x, (ExistingFileBehavior)y),
					Error = SR.PolicyValidationError_ProvidedFileShareExistingBehaviorDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((FileShareDistribution)x).ExtensionBehavior,
					GetTemplateValue = x => ((FileShareDistribution)x).ExtensionBehavior,
					IsSpecified = x => !Equals(x, FileExtensionBehavior.Ignore),
					AreEqual = (x, y) => CompareExtensionBehaviors((FileExtensionBehavior)x, (FileExtensionBehavior)y),
					Error = SR.PolicyValidationError_ProvidedFileShareExtensionBehaviorDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((FileShareDistribution)x).Path,
					GetTemplateValue = x => ((FileShareDistribution)x).Path,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedFileSharePathDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((FileShareDistribution)x).User,
					GetTemplateValue = x => ((FileShareDistribution)x).User,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedFileShareUserDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((FileShareDistribution)x).Password,
					GetTemplateValue = x => ((FileShareDistribution)x).Password,
					IsSpecified = x => !string.IsNullOrEmpty((string)x),
					Error = SR.PolicyValidationError_ProvidedFileSharePasswordDiffersFromTemplate
				}
			};

			result.MergeWith(ProcessValidationChecks(checks, policyFileShareDistribution, templateFileShareDistribution));
			// Returns the merged result of the six checks; each mismatch contributes its own error
			// message.
			return result;
		}

		private static ValidationResult ValidateCachePolicy(CachePolicy policyCachePolicy, CachePolicy templateCachePolicy)
		{
			var result = new ValidationResult();

			// A null policy cache policy is reported and returns before any check, because the
			// value getters dereference the policy object.
			if (policyCachePolicy == null)
			{
				result.Errors.Add(SR.PolicyValidationError_ScheduleSettingsIsNotProvided);
				return result;
			}

			var checks = new[]
			{
				new ValidationCheck
				{
					GetValue = x => ((CachePolicy)x).AbsoluteExpirationAppendage,
					GetTemplateValue = x => ((CachePolicy)x).AbsoluteExpirationAppendage,
					IsSpecified = x => ((TimeSpan?)x).HasValue,
					Error = SR.PolicyValidationError_ProvidedCachePolicyDiffersFromTemplate
				},
				new ValidationCheck
				{
					GetValue = x => ((CachePolicy)x).SlidingExpiration,
					GetTemplateValue = x => ((CachePolicy)x).SlidingExpiration,
					IsSpecified = x => ((TimeSpan?)x).HasValue,
					Error = SR.PolicyValidationError_ProvidedCachePolicyDiffersFromTemplate
				}
			};

			result.MergeWith(ProcessValidationChecks(checks, policyCachePolicy, templateCachePolicy));
			return result;
		}

		private static ValidationResult ValidateJournalEntry(JournalEntryTemplate policyJournalEntryTemplate, string templateRenderingFormat)
		{
			var result = new ValidationResult();

			if (policyJournalEntryTemplate == null || policyJournalEntryTemplate.Job == null)
			{
				result.Errors.Add(SR.PolicyValidationError_ScheduleSettingsIsNotProvided);
				return result;
			}

			// A null template format accepts any extension. Otherwise the policy job's Extension
			// must match the format string exactly.
			if (templateRenderingFormat != null && policyJournalEntryTemplate.Job.Extension != templateRenderingFormat)
			{
				result.Errors.Add(SR.PolicyValidationError_ProvidedRenderingFormatDiffersFromTemplate);
			}

			return result;
		}

		/// <summary>
		/// Shared driver for the check lists. Both values are read before any comparison, and only
		/// checks whose template value is specified are compared.
		/// </summary>
		private static ValidationResult ProcessValidationChecks(IEnumerable checks, object policyObject, object templateObject)
		{
			var result = new ValidationResult();

			foreach (ValidationCheck check in checks)
			{
				var templateValue = check.GetTemplateValue(templateObject);
				var policyValue = check.GetValue(policyObject);

				if (check.IsSpecified(templateValue))
				{
					// A check without AreEqual falls back to object.Equals, which handles strings,
					// boxed enums and boxed nullable TimeSpan values by value.
					var isEqual = check.AreEqual != null ? check.AreEqual(policyValue, templateValue) : Equals(policyValue, templateValue);

					if (!isEqual)
					{
						result.Errors.Add(check.Error);
					}
				}
			}

			// Marks this partial result as fatal whenever at least one check failed.
			result.HasFatalErrors = result.Errors.Count > 0;

			return result;
		}

		/// <summary>
		/// Returns true only when both values are the same one of the three known members. An
		/// unknown value in the first argument throws NotSupportedException instead of returning
		/// false.
		/// </summary>
		private static bool CompareExistingBehaviors(ExistingFileBehavior b1, ExistingFileBehavior b2)
		{
			switch (b1)
			{
				case ExistingFileBehavior.Ignore:
					return b2 == ExistingFileBehavior.Ignore;
				case ExistingFileBehavior.OverwriteFile:
					return b2 == ExistingFileBehavior.OverwriteFile;
				case ExistingFileBehavior.AutoIncrement:
					return b2 == ExistingFileBehavior.AutoIncrement;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Works like CompareExistingBehaviors: equality across the three known members, and an
		/// exception for any other first-argument value.
		/// </summary>
		private static bool CompareExtensionBehaviors(FileExtensionBehavior b1, FileExtensionBehavior b2)
		{
			switch (b1)
			{
				case FileExtensionBehavior.Ignore:
					return b2 == FileExtensionBehavior.Ignore;
				case FileExtensionBehavior.AddOnlyIfMissing:
					return b2 == FileExtensionBehavior.AddOnlyIfMissing;
				case FileExtensionBehavior.UpdateExisting:
					return b2 == FileExtensionBehavior.UpdateExisting;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Treats two null arrays as equal and exactly one null array as unequal. After that,
		/// length is compared first, then elements pairwise in index order. The first element that
		/// differs returns false.
		/// </summary>
		private static bool CompareArrays(object[] arr1, object[] arr2, Func<object, object, bool> comparer)
		{
			// The && binds tighter than the ||, so this condition is true exactly when one array
			// is null and the other is not.
			if (arr1 == null && arr2 != null || arr1 != null && arr2 == null)
			{
				return false;
			}

			if (arr1 == null && arr2 == null)
			{
				return true;
			}

			if (arr1.Length != arr2.Length)
			{
				return false;
			}

			for (int i = 0; i < arr1.Length; i++)
			{
				var el1 = arr1[i];
				var el2 = arr2[i];

				// A null comparer falls back to object.Equals per element, which handles null
				// elements without throwing.
				var isEqual = comparer != null ? comparer(el1, el2) : Equals(el1, el2);

				if (!isEqual)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Describes one field comparison. The getters extract the same member from the policy
		/// object and from the template object. IsSpecified is applied only to the template value.
		/// AreEqual is optional, and Error is the message added on mismatch.
		/// </summary>
		private class ValidationCheck
		{
			public Func<object, object> GetValue { get; set; }
			public Func<object, object> GetTemplateValue { get; set; }
			public Func<object, bool> IsSpecified { get; set; }
			public string Error { get; set; }
			public Func<object, object, bool> AreEqual { get; set; }
		}
	}
}
