/*
 * Raises the store to version 12 by deleting temporarydocuments and renaming sharedpolicytemplates
 * to scheduletemplates.
 */
using TeslaDb;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Updater
{
    internal sealed class UpdaterV9ToV10 : IUpdater
    {
        public int TargetVersion
        {
            get { return 12; }
        }

        public void Update(IRootSession session)
        {
            session.DeleteCollection("temporarydocuments");
            session.RenameCollection("sharedpolicytemplates", "scheduletemplates");
        }
    }
}
