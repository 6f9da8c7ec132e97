using System;
using System.Web.Security;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Management.Servicing;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// The half of NewModelWizard that hands the generation of a model to the controller's job
	/// queue (an agent runs the GenerateModelTask) and audits the request.
	/// </summary>
	public sealed partial class NewModelWizard
	{
		/// <summary>
		/// Returns the id of the queued request, which GetStatus follows in the journal.
		/// </summary>
		private static string GenerateModel(string name, string connectionString, int? commandTimeout, string[] items, bool findRelations)
		{
			var dataSource = CreateDataSource(connectionString);
			var user = Membership.GetUser();
			var task = new GenerateModelTask
			{
				Name = name,
				Provider = dataSource.Provider,
				ConnectionString = connectionString,
				CommandTimeout = commandTimeout,
				FindRelations = findRelations,
				Author = user != null ? user.UserName : null,
			};
			foreach (var item in items)
				task.Units.Add(new Unit(item));

			string accessionCode;
			var id = ServiceFactory.Get<IJobQueue>().Enqueue(
				new JobEntry(string.Empty, JobEntryPriority.High, MergePolicy.None, DateTime.Now, new Job(new ITaskDefinition[] { task })),
				out accessionCode);
			Audit(accessionCode, user);
			return id.ToString();
		}
	}
}
