using System;

namespace QuaveRen.Server.Management {
	/// <summary>
	/// Represents event with parameter data.
	/// </summary>
	/// <typeparam name="TParameter">Type of event parameter.</typeparam>
	public sealed class ParametrizedEventArgs<TParameter> : EventArgs {
		readonly TParameter _parameter;

		/// <summary>
		/// Leaves Parameter at the default value of TParameter.
		/// </summary>
		public ParametrizedEventArgs() {
		}

		/// <summary>
		/// Initializes a new instance with a specified event parameter.
		/// </summary>
		/// <param name="parameter">The value of event parameter.</param>
		public ParametrizedEventArgs( TParameter parameter ) {
			_parameter = parameter;
		}

		/// <see cref="_parameter"/>
		public TParameter Parameter {
			get { return _parameter; }
		}

		/// <summary>
		/// Converts a value of event parameter to ParametrizedEventArgs object.
		/// </summary>
		public static implicit operator ParametrizedEventArgs<TParameter>( TParameter parameter ) {
			return new ParametrizedEventArgs<TParameter>( parameter );
		}
	}
}
