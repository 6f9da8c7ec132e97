/*
 * Holds a template ID, set once in the constructor and exposed read-only, as a PolicyQuery typed
 * over sequences of IPolicy.
 */
using System.Collections.Generic;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
	public class TemplatePolicyCountQuery : PolicyQuery<IEnumerable<IPolicy>>
	{
		private readonly string _templateId;

		public TemplatePolicyCountQuery(string templateId)
		{
			_templateId = templateId;
		}

		public string TemplateId
		{
			get
			{
				return _templateId;
			}
		}
	}


}
