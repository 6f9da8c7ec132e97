/*
 * WCF message contract that sends a storage query's type and details as SOAP headers instead of
 * body content.
 */
namespace QuaveRen.Server.Remoting.Storage {
	using System;
	using System.ServiceModel;

	[MessageContract(WrapperNamespace = "http://www.datadynamics.com/quaveren.server/storage")]
	public sealed class Query {
		
		public Query() { }

		public Query(StorageType type) {
			Type = type;
		}

		public Query(QueryDetails details, StorageType type) {
			Details = details;
			Type = type;
		}

		/// <summary>
		/// MustUnderstand makes a receiver that cannot process this header reject the message.
		/// </summary>
		[MessageHeader(MustUnderstand = true)]
		public StorageType Type {
			get; set;
		}

		[MessageHeader(MustUnderstand = true)]
		public QueryDetails Details {
			get; set;
		}
	}
}
