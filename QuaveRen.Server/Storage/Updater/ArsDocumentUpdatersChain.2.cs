/*
 * Migrates a document store step by step. Each registered updater runs only when the stored
 * version is one below its target, and then records that target, so updaters must be added in
 * ascending order. Changes are applied only if the store ends at version 13; otherwise an
 * exception is thrown.
 */
using System;
using System.Collections.Generic;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Updater
{
	internal sealed class ArsDocumentUpdatersChain
	{
		private const int DbVersion = 13;

		private readonly List<IUpdater> _updaters = new List<IUpdater>();

		public void Update(IRootSession session)
		{
			foreach (var updater in _updaters)
			{
				// A stored version more than one step below this updater's starting point cannot
				// be bridged, so migration stops here.
				if (session.DbVersion() < updater.TargetVersion - 1 && session.DbVersion() != null)
				{
					throw new Exception("Unknow version of document store");
				}

				if (session.DbVersion() == updater.TargetVersion - 1)
				{
					updater.Update(session);
					// Recording the new version right away lets the next updater in the list see
					// that it can run.
					session.SetDbVersion(updater.TargetVersion);
				}
			}

			if (session.DbVersion() != DbVersion)
			{
				throw new Exception(
					$"Fail update store to version {DbVersion}. Current version {session.DbVersion()}");
			}

			session.ApplyChanges();
		}

		public ArsDocumentUpdatersChain AddUpdater(IUpdater updater)
		{
			_updaters.Add(updater);
			return this;
		}

		public static ArsDocumentUpdatersChain Create()
		{
			return new ArsDocumentUpdatersChain()
				.AddUpdater(new UpdaterV9ToV10())
				.AddUpdater(new UpdaterV10ToV10Sp1());
		}
	}
}
