/*
 * Defines query objects over journal entries, each fixing its result type through
 * IQuery<IJournalEntry, TResult>. Most select one entry by Guid via SingleJournalEntryQuery. They
 * differ only in the result they ask for: exception details, preview page count, task result,
 * status, task fault or URI. JournalEntryJobQuery instead selects by accession code and asks for a
 * Job.
 */
using System;
using System.ServiceModel;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Implementation
{
	public class SingleJournalEntryQuery<TResult>:IQuery<IJournalEntry,TResult>
	{
		public SingleJournalEntryQuery(Guid id)
		{
			Id = id;
		}

		public Guid Id { get; set; }
	}

	public class JournalEntryDetailsQuery : SingleJournalEntryQuery<ExceptionDetail>
    {
		public JournalEntryDetailsQuery(Guid id):base(id)
		{
		}
	}

	public class JournalEntryJobQuery : IQuery<IJournalEntry, Job>
    {
		public JournalEntryJobQuery(string accessionCode)
		{
			AccessionCode = accessionCode;
		}
		public string AccessionCode { get; set; }
	}

	public class JournalEntryPreviewPages:SingleJournalEntryQuery<int>
	{
		public JournalEntryPreviewPages(Guid id) : base(id)
		{
		}
	}

	/// <summary>
	/// Carries no criteria at all, only its result type.
	/// </summary>
	public class JournalEntryQuery<TResult>: IQuery<IJournalEntry,TResult>
	{
		public JournalEntryQuery()
		{
		}
	}

	public class JournalEntryResultQuery : SingleJournalEntryQuery<ITaskResult>
    {
		public JournalEntryResultQuery(Guid id) : base(id)
		{
		}
	}

	public class JournalEntryStatusQuery : SingleJournalEntryQuery<JournalEntryStatus>
    {
		public JournalEntryStatusQuery(Guid id) : base(id)
		{
		}
	}

	public class JournalEntryTaskFaultQuery : SingleJournalEntryQuery<TaskFault>
    {
		public JournalEntryTaskFaultQuery(Guid id) : base(id)
		{
		}
	}

	public class JournalEntryUriQuery : SingleJournalEntryQuery<string>
    {
		public JournalEntryUriQuery(Guid id) : base(id)
		{
		}
	}
}
