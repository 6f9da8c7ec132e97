/*
 * Wraps the scheduler's policy operations around a remote controller service. Every call goes
 * through a fresh channel from the service provider, which is closed on success and aborted on
 * failure. Policies are selected, counted or deleted by template or target using the admin token.
 * UpdateSchedulePoliciesByTemplate copies changed template settings onto each policy built from
 * the template: rendering format, distribution, cache expiry and recurrence. It then saves each
 * policy separately. The nested helper copies a distribution property only when the new template
 * value differs from the old one, so unchanged template values never overwrite a policy's current
 * value.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ServiceModel;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Storage;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using QuaveRen.Server.Storage.Rest;
using EMailDistribution = QuaveRen.Server.Scheduling.EMailDistribution;
using FileShareDistribution = QuaveRen.Server.Scheduling.FileShareDistribution;
using RecurrenceSet = QuaveRen.Server.Remoting.Controller.RecurrenceSet;
using RecurrenceRule = QuaveRen.Server.Remoting.Controller.RecurrenceRule;
using TargetPolicyQuery = QuaveRen.Server.Remoting.Controller.TargetPolicyQuery;
using TemplatePolicyQuery = QuaveRen.Server.Remoting.Controller.TemplatePolicyQuery;
using TemplatePolicyCountQuery = QuaveRen.Server.Remoting.Controller.TemplatePolicyCountQuery;

namespace QuaveRen.Server.Management.Remoting
{
	internal partial class SchedulerServiceFacade
	{
		/// <summary>
		/// This is the source of channels. Each With call takes a new one from it.
		/// </summary>
		readonly IServiceProvider _serviceProvider;

		public SchedulerServiceFacade(IServiceProvider serviceProvider)
		{
			_serviceProvider = serviceProvider;
		}

		public IEnumerable<Policy> SelectPoliciesByTemplateId(string policyTemplateId)
		{
			// A result of any type other than a collection result gives an empty array, never
			// null.
			return With<IEnumerable<Policy>>(controller =>
			{
				var result = controller.SelectPolicies(AuthImpl.GetAdminToken(), new TemplatePolicyQuery()
				{
					TemplateId = policyTemplateId
				}) as PolicyCollectionQueryResult;

				if (result != null)
					return result.Collection;

				return new Policy[0];
			});
		}

		public int SelectPoliciesCountByTemplateId(string policyTemplateId)
		{
			return With(controller =>
			{
				// A result of any type other than a count result gives 0.
				var result = controller.SelectPolicies(AuthImpl.GetAdminToken(), new TemplatePolicyCountQuery()
						{
							TemplateId = policyTemplateId
						}) as PolicyCountQueryResult;

				if (result != null)
					return result.Count;

				return 0;
			});
		}

		public void UpdateSchedulePoliciesByTemplate(string templateId, SharedPolicyTemplateData templateData, SharedPolicyTemplateData oldTemplateData)
		{
			string authToken = AuthImpl.GetAdminToken();
			// The list is fetched on its own channel before the loop, and each policy update later
			// opens another.
			IEnumerable<Policy> collection = SelectPoliciesByTemplateId(templateId);
			foreach (Policy policy in collection)
			{
				// The format is rewritten only when the template sets one, it differs from the old
				// template's, and the policy has a job. The first task's definition is
				// round-tripped through its properties so that only Extension changes.
				if (templateData.RenderingFormat != null && policy.JournalEntry != null && policy.JournalEntry.Job != null && templateData.RenderingFormat != oldTemplateData.RenderingFormat)
				{
					var renderingTask = (RenderReportTask)policy.JournalEntry.Job.Tasks[0].Definition.FromProperties();
					renderingTask.Extension = templateData.RenderingFormat;
					policy.JournalEntry.Job.Tasks[0].Definition = renderingTask.GetProperties();
				}
				
				if (templateData.DistributionMethod != null)
                        UpdateSchedulePolicyDistribution(policy, templateData.DistributionMethod, oldTemplateData.DistributionMethod);

				if (policy.CachePolicy != null)
				    policy.CachePolicy.AbsoluteExpirationAppendage = templateData.CachePolicy.AbsoluteExpirationAppendage;

				// The recurrence is replaced as a whole: start date and rules come from the
				// template, converted to the controller's rule type. Explicit dates, exception
				// dates and exception rules are cleared, so the policy follows the template
				// schedule alone.
				RecurrenceSet recurrenceSet = policy.Schedule.RecurrenceSet;
				recurrenceSet.StartDate = templateData.RecurrenceSet.StartDate;
                                recurrenceSet.RecurrenceRules = templateData.RecurrenceSet.RecurrenceRules.Select(recurrenceRule => recurrenceRule.ConvertTo<RecurrenceRule>()).ToArray();
				recurrenceSet.RecurrenceDates = new DateTime[0];
				recurrenceSet.ExceptionDates = new DateTime[0];
				recurrenceSet.ExceptionRules = new RecurrenceRule[0];

				var policyClosure = policy;
				// Each save uses its own channel. An exception aborts that channel and ends the
				// loop, and policies saved earlier stay updated.
				this.With(controller => controller.UpdatePolicy(authToken, policyClosure));					
         	}
		}

		/// <summary>
		/// Dispatches on the template's runtime type. A template that is neither e-mail nor file
		/// share leaves the distribution untouched.
		/// </summary>
		private void UpdateSchedulePolicyDistribution(Policy policy, DistributionMethod template, DistributionMethod oldTemplate)
		{
                        if (template is EMailDistribution emailTemplate)
                        {
				var helper = new PolicyDistributionUpdateHelper<EMailDistribution, EMailDistribution>(policy, emailTemplate, oldTemplate as EMailDistribution);
				// The two delivery flags are handled as a pair through the bool[] overload, so the
				// attachment-or-link rule is applied to both together.
				helper.UpdateProperty(x => new[] { x.AsAttachment, x.AsLink }, (x, value) => { x.AsAttachment = value[0]; x.AsLink = value[1]; });

				helper.UpdateProperty(x => x.BaseUri, (x, value) => x.BaseUri = value);
				helper.UpdateProperty(x => x.MessageBody, (x, value) => x.MessageBody = value);
				helper.UpdateProperty(x => x.Subject, (x, value) => x.Subject = value);
                                helper.UpdateProperty(x => x.To, (x, value) => x.To = value);
				helper.UpdateProperty(x => x.AttachmentTemplate, (x, value) => x.AttachmentTemplate = value);
                        }

                        else
                        {
                                var fileShareTemplate = template as FileShareDistribution;
                                if (fileShareTemplate != null)
                                {
                                        var helper = new PolicyDistributionUpdateHelper<FileShareDistribution, FileShareDistribution>(policy, fileShareTemplate, oldTemplate as FileShareDistribution);
					helper.UpdateProperty(x => x.FileName, (x, value) => x.FileName = value);
					helper.UpdateProperty(x => x.Path, (x, value) => x.Path = value);
					helper.UpdateProperty(x => x.User, (x, value) => x.User = value);
					helper.UpdateProperty(x => x.Password, (x, value) => x.Password = value);

					helper.UpdateProperty(x => x.ExtensionBehavior, (x, value) => x.ExtensionBehavior = value);
					helper.UpdateProperty(x => x.ExistingBehavior, (x, value) => x.ExistingBehavior = value);
				}
                        }
		}

		public void CreateCachePolicy(string reportId)
		{
			// The cache policy is recorded under the current identity's name.
			this.With(controller => controller.CreateCachePolicy(AuthImpl.GetAdminToken(), reportId, SecurityContext.CurrentIdentity.Name));
		}

		public void DeletePoliciesByTargetId(string targetId)
		{
			this.With(controller =>
				{
					string authToken = AuthImpl.GetAdminToken();
					// All matching policies are deleted over this one channel. If one delete
					// throws, the channel is aborted and the remaining policies stay.
					PolicyQueryResult result = controller.SelectPolicies(
						authToken, new TargetPolicyQuery { TargetId = targetId });
					var resultCollection = result as PolicyCollectionQueryResult;
					if (resultCollection != null && resultCollection.Collection != null)
					{
						foreach (Policy policy in resultCollection.Collection)
						{
							controller.DeletePolicy(authToken, policy.Id);
						}
					}
				});
		}

		/// <summary>
		/// On success the channel is closed gracefully. On any exception it is aborted, because
		/// closing a faulted channel would throw again, and then the original exception is
		/// rethrown.
		/// </summary>
		private void With(Action<IControllerService> action)
		{
			var client = CreateClient();
			try
			{
				action(client);
				client.Close();
			}
			catch (Exception)
			{
				client.Abort();
				throw;
			}
		}

		private TResult With<TResult>(Func<IControllerService, TResult> func)
		{
			var client = CreateClient();
			try
			{
                // The result is computed before Close, so a failure while closing still aborts the
                // channel and propagates.
                TResult result = func(client);
				client.Close();
				return result;
			}
			catch (Exception)
			{
				client.Abort();
				throw;
			}
		}

		private IControllerServiceChannel CreateClient()
		{
			return _serviceProvider.Get<IControllerServiceChannel>();
		}

		private partial class PolicyDistributionUpdateHelper<TPolicyDistribution, TTemplate> where TPolicyDistribution : DistributionMethod, new()
                        where TTemplate : class
		{
			/// <summary>
			/// The distribution being edited, set from the policy.
			/// </summary>
			readonly TPolicyDistribution _policyDistribution;
			readonly TTemplate _template;
			readonly TTemplate _oldTemplate;

			/// <summary>
			/// Compares the new and old template values with the default equality comparer. For
			/// example, old Subject "A" and new "A" leave the policy alone, while new "B" sets it.
			/// With no old template the old value is the type's default, so a null string is not
			/// copied.
			/// </summary>
			public void UpdateProperty<TProperty>(Func<TTemplate, TProperty> getter, Action<TPolicyDistribution, TProperty> setter)
			{
				TProperty value = getter(_template);
				TProperty oldValue = _oldTemplate == null ? default(TProperty) : getter(_oldTemplate);
				if (!EqualityComparer<TProperty>.Default.Equals(value, oldValue))
					setter(_policyDistribution, value);
			}

			/// <summary>
			/// The string arrays are not compared by content. Any non-empty new array is copied,
			/// and an empty or null new array is copied only if the old one was non-empty. For
			/// example, old ["a"] and new [] clear the policy's value.
			/// </summary>
			public void UpdateProperty(Func<TTemplate, string[]> getter, Action<TPolicyDistribution, string[]> setter)
			{
				if (NeedUpdateProperty(getter))
					setter(_policyDistribution, getter(_template));
			}

			bool NeedUpdateProperty(Func<TTemplate, string[]> getter)
			{
				string[] value = getter(_template);
				if (value != null && 0 < value.Length)
					return true;

				string[] oldValue = _oldTemplate == null ? null : getter(_oldTemplate);
				return oldValue != null && 0 < oldValue.Length;
			}

			public void UpdateProperty(Func<TTemplate, bool[]> getter, Action<TPolicyDistribution, bool[]> setter)
			{
				if (NeedUpdateProperty(getter))
				{
					bool[] value = getter(_template);
					// value[0] is the attachment flag and value[1] the link flag. If both are
					// false, the policy falls back to attachment only.
					if (value[0] || value[1])
						setter(_policyDistribution, value);
					else
						setter(_policyDistribution, new[] { true, false }); // must be one enabled
				}
			}

			bool NeedUpdateProperty(Func<TTemplate, bool[]> getter)
			{
				bool[] value = getter(_template);
				// A missing old template counts as both flags false, so any true flag in the new
				// template counts as a change.
				bool[] oldValue = _oldTemplate == null ? new bool[2] : getter(_oldTemplate);
				return !value.SequenceEqual(oldValue);
			}
		}
	}
}
