/*
 * Brings a store's schema up to ArsDocumentStore.SchemaVersion by running the registered updaters
 * in the order they were added. Each updater applies only when the stored version is exactly one
 * below its target. Create builds the fixed chain. Update walks it once, raising the version after
 * each applied step, and calls ApplyChanges only if the final version matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TeslaDb;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Updater
{
	internal sealed class ArsDocumentUpdatersChain
    {
        private readonly List<IUpdater> _updaters = new List<IUpdater>();

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "session caller dispose.")]
        public void Update(IRootSession session)
        {
            foreach (var updater in _updaters)
            {
                // Example: a store at version 10 meets UpdaterV9ToV10 (target 12) and throws,
                // since 10 < 11. A store at 11 is updated to 12.
                if (session.DbVersion() < updater.TargetVersion - 1)
                    throw new Exception("Unknow version of document store");

                // Updaters whose target is already reached are skipped, so running the chain on an
                // up-to-date store changes nothing.
                if (session.DbVersion() == updater.TargetVersion - 1)
                {
                    updater.Update(session);
                    session.SetDbVersion(updater.TargetVersion);
                }
            }

			// Последняя версия 
            if (session.DbVersion() != ArsDocumentStore.SchemaVersion)
                throw new Exception(string.Format("Fail update store to version {0}. Current version {1}", ArsDocumentStore.SchemaVersion, session.DbVersion()));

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
                // Пустой апдейтер, добавлять в цепочку после 
                // любого валидного Апдейтера, у которого TargetVersion < TargetVersion апдейтера UpdaterEmpty . 
                .AddUpdater(new UpdaterV10ToV10Sp1())
				.AddUpdater(new UpdaterEmpty())
                .AddUpdater(new UpdaterV10Sp1ToV10Sp2())
				.AddUpdater(new UpdaterV10ToV11())
                .AddUpdater(new UpdaterV11ToV11Sp2Jp());
        }
    }
}
