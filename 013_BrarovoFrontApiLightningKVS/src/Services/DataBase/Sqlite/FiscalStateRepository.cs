using Dapper;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    /// <summary>
    /// Репозиторий для работы с фискальным состоянием в SQLite-хранилище
    /// </summary>
    public class FiscalStateRepository : SqliteBaseRepository<FiscalState>, IFiscalStateRepository
    {
        /// <summary>
        /// Конструктор репозитория
        /// </summary>
        /// <param name="connectionString">Строка подключения к SQLite базе данных</param>
        /// <param name="logger">Логгер для записи событий</param>
        public FiscalStateRepository(string connectionString, ILog logger)
            : base(connectionString, "FiscalStates", logger)
        {
            // Создание таблицы, если она не существует
            CreateTableIfNotExists();
        }
    }
}
