using Dapper;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    /// <summary>
    /// Репозиторий для работы с кешированной информацией о заказах в SQLite-хранилище
    /// </summary>
    public class OrderInfoRepository : SqliteBaseRepository<OrderInfoCashed>, IOrderInfoRepository
    {
        /// <summary>
        /// Конструктор репозитория
        /// </summary>
        /// <param name="connectionString">Строка подключения к SQLite базе данных</param>
        /// <param name="logger">Логгер для записи событий</param>
        public OrderInfoRepository(string connectionString, ILog logger)
            : base(connectionString, "OrderInfoCashed", logger)
        {
            // Создание таблицы, если она не существует
            CreateTableIfNotExists();
        }
        
        /// <summary>
        /// Возвращает SQL-скрипт для создания таблицы кешированных заказов с дополнительными индексами
        /// </summary>
        protected override string GetCreateTableSql()
        {
            // Получение базового SQL для создания таблицы
            string baseSql = base.GetCreateTableSql();
            
            // Добавление индекса для ускорения поиска заказов по времени создания, если он не существует
            string createIndexSql = $@"CREATE INDEX IF NOT EXISTS IX_{TableName}_TimeCreated ON [{TableName}] ([TimeCreated]);";
            
            // Both statements go into one Execute call, so the table exists before the index on
            // TimeCreated is created.
            return baseSql + createIndexSql;
        }
    }
}
