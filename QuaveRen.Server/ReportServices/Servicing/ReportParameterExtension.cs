/*
 * Converts report parameters between the contract types and the Server.Documents types in both
 * directions. Each parameter's domain goes through the matching enum overload, while name and
 * values pass through unconverted. Any domain member added to either enum needs a case in both
 * switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.ReportServices.Contracts;

namespace QuaveRen.Server.ReportServices.Servicing
{
	static class ReportParameterExtension
	{
		/// <summary>
		/// Select makes this deferred: each parameter is mapped, and a bad domain throws, only when
		/// the result is enumerated.
		/// </summary>
		public static IEnumerable<Server.Documents.ReportParameter> Convert(
			this IEnumerable<ReportParameter> parameters)
				=> parameters.Select(x => new Server.Documents.ReportParameter(x.Name, Convert(x.Domain), x.Values));

		public static IEnumerable<ReportParameter> Convert(
			this IEnumerable<Server.Documents.ReportParameter> parameters)
			=> parameters.Select(x => new ReportParameter
			{
				Name = x.Name,
				Domain = Convert(x.Domain),
				Values = x.Values
			});

		public static Server.Documents.ReportParameterDomain Convert(this ReportParameterDomain domain)
		{
			// Maps by member name, not numeric value, so the two enums need not share ordering.
			switch(domain)
			{
				case ReportParameterDomain.SpecifiedValues:
					return Server.Documents.ReportParameterDomain.SpecifiedValues;
				case ReportParameterDomain.SelectAll:
					return Server.Documents.ReportParameterDomain.SelectAll;
				case ReportParameterDomain.AcceptingDynamicValues:
					return Server.Documents.ReportParameterDomain.AcceptingDynamicValues;
			}

			// Reached for any value outside the three named cases, such as an integer cast to the
			// enum.
			throw new ArgumentOutOfRangeException("domain");
		}

		public static ReportParameterDomain Convert(this Server.Documents.ReportParameterDomain domain)
		{
			switch (domain)
			{
				case Server.Documents.ReportParameterDomain.SpecifiedValues:
					return ReportParameterDomain.SpecifiedValues;
				case Server.Documents.ReportParameterDomain.SelectAll:
					return ReportParameterDomain.SelectAll;
				case Server.Documents.ReportParameterDomain.AcceptingDynamicValues:
					return ReportParameterDomain.AcceptingDynamicValues;
			}

			throw new ArgumentOutOfRangeException("domain");
		}
	}
}
