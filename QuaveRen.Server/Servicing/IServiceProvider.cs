/*
 * Declares a generic lookup that returns a service of reference type T.
 */
using System;

namespace QuaveRen.Server.Servicing
{
	public interface IServiceProvider
	{
		T Get<T>() where T: class;
	}
}
