/*
 * Event arguments carrying one value of the type parameter; the parameterless constructor leaves
 * it at its default, and the implicit conversion lets a bare value stand where these arguments are
 * expected.
 */
using System;

namespace QuaveRen.Server.Management
{
	public sealed class ParametrizedEventArgs<TParameter> : EventArgs
	{
	    private readonly TParameter _parameter;

		public ParametrizedEventArgs()
		{
		}

		public ParametrizedEventArgs(TParameter parameter)
		{
			_parameter = parameter;
		}

		public TParameter Parameter
		{
			get { return _parameter; }
		}

	    public static implicit operator ParametrizedEventArgs<TParameter>(TParameter parameter)
	    {
	        return new ParametrizedEventArgs<TParameter>(parameter);
	    }
	}
}
