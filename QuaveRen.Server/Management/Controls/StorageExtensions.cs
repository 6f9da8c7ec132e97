/*
 * Extension that loads a tag document by id and throws instead of returning null when no tag with
 * that id exists.
 */
using System;
using QuaveRen.Server.Documents;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls
{
	internal static class StorageExtensions
	{
		public static IDocumentEnvelope<Tag> LoadTag(this IDocumentSession store, string id)
		{
			var result = store.Get<Tag>(id);
			if (result == null)
			{
				throw new Exception(string.Format("Cannot find tag {0}", id));
			}
			return result;
		}
	}
}
