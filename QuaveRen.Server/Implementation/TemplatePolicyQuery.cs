/*
 * Holds a template ID as a PolicyQuery typed over sequences of IPolicy. It has the same shape as
 * TemplatePolicyCountQuery, and the ID is stored unchecked.
 */
using System.Collections.Generic;
using QuaveRen.Server.Scheduling;

namespace QuaveRen.Server.Implementation
{
	public class TemplatePolicyQuery : PolicyQuery<IEnumerable<IPolicy>>
	{
		private readonly string _templateId;

		public TemplatePolicyQuery(string templateId) 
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
