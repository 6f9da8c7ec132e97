using TeslaDb;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Updater
{
	// Пустой апдейтер: только поднимает версию данных сервера до 14,
	// чтобы при вызове всё успешно отработало, без исключений из-за неизвестной версии БД данных сервера.
    internal sealed class UpdaterEmpty : IUpdater
    {
        public int TargetVersion
        {
            get { return 14; }
        }

		/// <summary>
		/// Does nothing on purpose; the chain still raises the store version to 14 after it.
		/// </summary>
		public void Update(IRootSession session)
        {
        }
    }
}
