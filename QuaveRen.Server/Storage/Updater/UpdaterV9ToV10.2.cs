/*
 * Upgrade step to version 12 that deletes the temporarydocuments collection and renames
 * sharedpolicytemplates to scheduletemplates.
 */
namespace QuaveRen.Server.Storage.Updater
{
    internal sealed class UpdaterV9ToV10 : IUpdater
    {
        public int TargetVersion => 12;

        public void Update(TeslaDb.Common.IRootSession session)
        {
            session.DeleteCollection("temporarydocuments");
            session.RenameCollection("sharedpolicytemplates", "scheduletemplates");
        }
    }
}
