using System;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Scheduling
{
	/// <summary>
	/// Represents a policy history entry.
	/// </summary>
	public class PolicyHistoryEntry
	{
		/// <summary>
		/// All state is set once in the constructor and only exposed through getters.
		/// </summary>
		private readonly Guid _policyId;
		private readonly string _policyName;
		private readonly string _targetId;
		private readonly bool _isExpired;
		private readonly IJournalEntry _journalEntry;

		/// <summary>
		/// Creates instance of <see cref="PolicyHistoryEntry"/>.
		/// </summary>
		/// <param name="policyId">The policy identifier.</param>
		/// <param name="policyName">The policy name.</param>
		/// <param name="targetId">The report identifier.</param>
		/// <param name="isExpired">The value indicating the policy's expiration state.</param>
		/// <param name="journalEntry">A reference to the journal entry belonging to this policy's execution.</param>
		public PolicyHistoryEntry(Guid policyId, string policyName, string targetId, bool isExpired, IJournalEntry journalEntry)
		{
			// A null name is rejected, but an empty name is accepted. targetId must be non-empty,
			// and even an empty one raises ArgumentNullException.
			if (policyName == null) throw new ArgumentNullException("policyName");
			if (String.IsNullOrEmpty(targetId)) throw new ArgumentNullException("targetId");
			if (journalEntry == null) throw new ArgumentNullException("journalEntry");

			// policyId is not checked, so Guid.Empty is stored as given. isExpired is taken as
			// passed and is never recomputed here.
			_policyId = policyId;
			_targetId = targetId;
			_policyName = policyName;
			_isExpired = isExpired;
			_journalEntry = journalEntry;
		}

		/// <summary>
		/// The policy identifier.
		/// </summary>
		public Guid PolicyId
		{
			get { return _policyId; }
		}

		/// <summary>
		/// The policy name.
		/// </summary>
		public string PolicyName
		{
			get { return _policyName; }
		}

		/// <summary>
		/// The report identifier.
		/// </summary>
		public string TargetId
		{
			get { return _targetId; }
		}

		/// <summary>
		/// The value indicating the policy's expiration state.
		/// </summary>
		public bool IsExpired
		{
			get { return _isExpired; }
		}

		/// <summary>
		/// A reference to the journal entry belonging to this policy's execution.
		/// </summary>
		public IJournalEntry JournalEntry
		{
			get { return _journalEntry; }
		}
	}
}
