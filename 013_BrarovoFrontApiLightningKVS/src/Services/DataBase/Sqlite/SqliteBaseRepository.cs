using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    /// <summary>
    /// Базовый репозиторий для работы с SQLite-хранилищем
    /// </summary>
    /// <typeparam name="TEntity">Тип сущности, с которой работает репозиторий</typeparam>
    public abstract class SqliteBaseRepository<TEntity> : ISqliteRepository<TEntity>
        where TEntity : class, ISqliteEntity, new()
    {
        /// <summary>
        /// Строка подключения к базе данных SQLite
        /// </summary>
        protected readonly string ConnectionString;
        
        /// <summary>
        /// Имя таблицы в базе данных
        /// </summary>
        protected readonly string TableName;
        
        /// <summary>
        /// Логгер для записи событий
        /// </summary>
        private readonly ILog logger;
        
        /// <summary>
        /// Настройки сериализации/десериализации
        /// </summary>
        protected readonly JsonSerializerSettings JsonSettings;
        
        /// <summary>
        /// Статический конструктор, регистрирующий обработчики типов для Dapper
        /// </summary>
        static SqliteBaseRepository()
        {
            // Регистрация обработчика для типа Guid
            SqlMapper.AddTypeHandler(new GuidStringTypeHandler());
        }
        
        /// <summary>
        /// Конструктор базового репозитория
        /// </summary>
        /// <param name="connectionString">Строка подключения к SQLite базе данных</param>
        /// <param name="tableName">Имя таблицы в базе данных</param>
        /// <param name="logger">Логгер для записи событий</param>
        protected SqliteBaseRepository(string connectionString, string tableName, ILog logger)
        {
            // The connection string is logged below at Trace level as given, including any options
            // it carries.
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            TableName = tableName ?? throw new ArgumentNullException(nameof(tableName));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // Настройка параметров сериализации JSON
            JsonSettings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include
            };
            
            // The logger parameter is used here; the field holds the same object.
            logger.Trace($"SqliteBaseRepository initialized with connection string: {ConnectionString} and table name: {TableName}");
            
        }
        
        /// <summary>
        /// Создает и возвращает соединение с базой данных SQLite
        /// </summary>
        /// <returns>Объект соединения с базой данных</returns>
        protected virtual IDbConnection CreateConnection()
        {
            return new SqliteConnection(ConnectionString);
        }
        
        /// <summary>
        /// Возвращает SQL-скрипт для создания таблицы
        /// </summary>
        /// <returns>SQL-скрипт для создания таблицы</returns>
        protected virtual string GetCreateTableSql()
        {
            // Id is the Guid as text and Data is the whole entity as JSON. TimeCreated is stored
            // as text, so ordering and BETWEEN compare strings, which only works while every write
            // uses the same fixed-width format.
            return $@"CREATE TABLE IF NOT EXISTS [{TableName}] (
    [Id] TEXT PRIMARY KEY NOT NULL,
    [Data] TEXT NOT NULL,
    [TimeCreated] TEXT NOT NULL
);";
        }
        
        /// <summary>
        /// Сериализует объект в JSON-строку
        /// </summary>
        /// <param name="entity">Объект для сериализации</param>
        /// <returns>JSON-представление объекта</returns>
        protected virtual string SerializeEntity(TEntity entity)
        {
            return JsonConvert.SerializeObject(entity, JsonSettings);
        }
        
        /// <summary>
        /// Десериализует объект из JSON-строки
        /// </summary>
        /// <param name="json">JSON-строка с данными объекта</param>
        /// <returns>Десериализованный объект</returns>
        protected virtual TEntity DeserializeEntity(string json)
        {
            // Returns null when the JSON literal is "null"; callers add that null to their results
            // as is.
            return JsonConvert.DeserializeObject<TEntity>(json, JsonSettings);
        }
        
        /// <summary>
        /// Создает таблицу в базе данных, если она не существует
        /// </summary>
        public virtual void CreateTableIfNotExists()
        {
            using (IDbConnection connection = CreateConnection())
            {
                string createTableSql = GetCreateTableSql();
                
                // Dapper opens the closed connection for this call and closes it afterwards; no
                // explicit Open is needed.
                connection.Execute(createTableSql);
                
            }
        }
        
        /// <summary>
        /// Находит запись в базе данных по её идентификатору
        /// </summary>
        /// <param name="id">Идентификатор записи</param>
        /// <returns>Найденная запись или null, если запись не найдена</returns>
        public virtual TEntity FindById(Guid id)
        {
            using (IDbConnection connection = CreateConnection())
            {
                string sql = $"SELECT [Data] FROM [{TableName}] WHERE [Id] = @Id";
                
                string jsonData = connection.QuerySingleOrDefault<string>(sql, new { Id = id.ToString() });
                
                // A missing row gives null, and so does a stored JSON null.
                return jsonData == null ? null : DeserializeEntity(jsonData);
            }
        }
        
        /// <summary>
        /// Возвращает все записи из таблицы
        /// </summary>
        /// <returns>Перечисление всех записей</returns>
        public virtual IEnumerable<TEntity> GetAll()
        {
            using (IDbConnection connection = CreateConnection())
            {
                // Rows are ordered by the TimeCreated column, not by any time inside the JSON.
                string sql = $"SELECT [Data] FROM [{TableName}] ORDER BY [TimeCreated]";
                
                var jsonDataList = connection.Query<string>(sql);
                var result = new List<TEntity>();
                
                foreach (string jsonData in jsonDataList)
                {
                    result.Add(DeserializeEntity(jsonData));
                }
                
                return result;
            }
        }
        
        /// <summary>
        /// Добавляет новую запись в таблицу
        /// </summary>
        /// <param name="entity">Объект для добавления</param>
        /// <returns>Идентификатор добавленной записи</returns>
        public virtual Guid Insert(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            
            // Если Id не установлен, генерируем новый
            if (entity.Id == Guid.Empty)
            {
                // The generated Id is written back to the caller's object, so the same instance
                // can be updated or deleted later.
                entity.Id = Guid.NewGuid();
            }
            
            // Если TimeCreated не установлен, устанавливаем текущее время
            if (entity.TimeCreated == default(DateTime))
            {
                // Local time, but the format below appends a literal Z without converting to UTC.
                // For example, 14:05 local is stored as "2024-01-01T14:05:00.000Z".
                entity.TimeCreated = DateTime.Now;
            }
            
            using (IDbConnection connection = CreateConnection())
            {
                string jsonData = SerializeEntity(entity);
                
                // A duplicate Id breaks the primary key and throws; Insert never overwrites an
                // existing row.
                string sql = $"INSERT INTO [{TableName}] ([Id], [Data], [TimeCreated]) VALUES (@Id, @Data, @TimeCreated)";
                
                connection.Execute(sql, new 
                { 
                    Id = entity.Id.ToString(), 
                    Data = jsonData,
                    TimeCreated = entity.TimeCreated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                

                return entity.Id;
            }
        }
        
        /// <summary>
        /// Обновляет существующую запись
        /// </summary>
        /// <param name="entity">Объект с обновленными данными</param>
        /// <returns>True, если запись была обновлена, иначе False</returns>
        public virtual bool Update(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }
            
            using (IDbConnection connection = CreateConnection())
            {
                string jsonData = SerializeEntity(entity);
                
                // TimeCreated is overwritten from the entity too, unless the entity has a default
                // time, in which case the stored value is kept.
                string sql = $"UPDATE [{TableName}] SET [Data] = @Data, [TimeCreated] = COALESCE(@TimeCreated, [TimeCreated]) WHERE [Id] = @Id";
                
                int rowsAffected = connection.Execute(sql, new 
                { 
                    Id = entity.Id.ToString(), 
                    Data = jsonData,
                    TimeCreated = entity.TimeCreated == default(DateTime) ? null : entity.TimeCreated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                
                // False means no row has that Id; Update never inserts.
                bool success = rowsAffected > 0;
                

                return success;
            }
        }
        
        /// <summary>
        /// Удаляет запись по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор записи</param>
        /// <returns>True, если запись была удалена, иначе False</returns>
        public virtual bool Delete(Guid id)
        {
            using (IDbConnection connection = CreateConnection())
            {
                string sql = $"DELETE FROM [{TableName}] WHERE [Id] = @Id";
                
                int rowsAffected = connection.Execute(sql, new { Id = id.ToString() });
                
                bool success = rowsAffected > 0;
                

                return success;
            }
        }

        /// <summary>
        /// Удаляет все записи с указанными идентификаторами в рамках одной транзакции
        /// </summary>
        /// <param name="ids">Идентификаторы записей для удаления</param>
        /// <returns>Количество удалённых записей</returns>
        public virtual int BulkDelete(IEnumerable<Guid> ids)
        {
            if (ids == null)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            var idList = ids.ToList();
            if (idList.Count == 0)
            {
                return 0;
            }

            using (IDbConnection connection = CreateConnection())
            {
                // The connection is opened explicitly because a transaction can only be started on
                // an open connection.
                connection.Open();
                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        int totalDeleted = 0;
                        // One statement per Id inside a single transaction, so either all deletes
                        // apply or none do. Duplicate or unknown Ids add 0 to the count.
                        string sql = $"DELETE FROM [{TableName}] WHERE [Id] = @Id";

                        foreach (Guid id in idList)
                        {
                            int rowsAffected = connection.Execute(sql, new { Id = id.ToString() }, transaction);
                            totalDeleted += rowsAffected;
                        }

                        transaction.Commit();


                        return totalDeleted;
                    }
                    catch
                    {
                        // Any failure rolls back every delete made so far in this call and
                        // rethrows the original exception.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
        
        /// <summary>
        /// Проверяет существование записи с указанным идентификатором
        /// </summary>
        /// <param name="id">Идентификатор записи</param>
        /// <returns>True, если запись существует, иначе False</returns>
        public virtual bool Exists(Guid id)
        {
            using (IDbConnection connection = CreateConnection())
            {
                string sql = $"SELECT COUNT(1) FROM [{TableName}] WHERE [Id] = @Id";
                
                int count = connection.QuerySingle<int>(sql, new { Id = id.ToString() });
                
                return count > 0;
            }
        }

        /// <summary>
        /// Возвращает записи, созданные в указанном временном диапазоне
        /// </summary>
        /// <param name="from">Начало временного диапазона</param>
        /// <param name="to">Конец временного диапазона</param>
        /// <returns>Перечисление записей, созданных в указанном временном диапазоне</returns>
        public virtual IEnumerable<TEntity> GetByTimeRange(DateTime from, DateTime to)
        {
            using (IDbConnection connection = CreateConnection())
            {
                // BETWEEN includes both ends. The bounds are formatted like stored values, so the
                // range check is a text comparison of those strings.
                string sql = $"SELECT [Data] FROM [{TableName}] WHERE [TimeCreated] BETWEEN @From AND @To ORDER BY [TimeCreated]";
                
                var jsonDataList = connection.Query<string>(sql, new 
                { 
                    From = from.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 
                    To = to.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") 
                });
                
                var result = new List<TEntity>();
                
                foreach (string jsonData in jsonDataList)
                {
                    result.Add(DeserializeEntity(jsonData));
                }
                
                return result;
            }
        }
    }
}
