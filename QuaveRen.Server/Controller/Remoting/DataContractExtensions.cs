/*
 * Wraps the binary serialization extensions so remoting code can turn reference-type objects into
 * byte arrays and back.
 */
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Controller.Remoting
{
	internal static class DataContractExtensions
	{
		public static byte[] ToDataContract<T>(this T obj) where T : class
		{
			return obj.ToBinaryData();
		}

		public static T FromDataContract<T>(this byte[] data) where T : class
		{
			return data.FromBinaryData<T>();
		}
	}
}
