/*
 * Builds an IExpiration from a given origin DateTime.
 */
using QuaveRen.Server.Caching;
using System;

namespace QuaveRen.Server.Scheduling {
	public interface IExpirationRule {
		IExpiration CreateExpiration(DateTime origin);
	}
}
