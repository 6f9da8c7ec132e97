using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Updater
{
    internal interface IUpdater
    {
        /// <summary>
        /// The version of the database that this updater updates to.
        /// </summary>
        int TargetVersion { get; }

        /// <summary>
        /// Migrates the database through this session up to TargetVersion.
        /// </summary>
        void Update(IRootSession session);
    }
}
