using System;

namespace QuaveRen.Server.Scheduling {
	/// <summary>
	/// Represents a policy storage.
	/// </summary>
	public interface IScheduler {
		/// <summary>
		/// Queries a policy storage.
		/// </summary>
		/// <typeparam name="TResult">Type of the requested result.</typeparam>
		/// <param name="query">Query to run. The results fit this type will be returned.</param>
		/// <returns>An object of the specified type containing query results.</returns>
		TResult Select<TResult>(IQuery<IPolicy, TResult> query);

		/// <summary>
		/// Creates a new policy.
		/// </summary>
		/// <remarks>
		/// This method does not save a new policy to the policy storage. Use <see cref="IPolicy.Save"/> to commit a new policy.
		/// </remarks>
		/// <returns>An instance of <see cref="IPolicy"/> implementation.</returns>
		IPolicy Create();

		/// <summary>
		/// Removes the specified policy.
		/// </summary>
		/// <param name="policy"></param>
		void Destroy(IPolicy policy);
	}
}
