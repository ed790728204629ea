using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Sqlite
{
    /// <summary>
    /// Generic data access contract over one table per entity type; entities are identified by
    /// Guid.
    /// </summary>
    public interface ISqliteRepository<TEntity> where TEntity : class, ISqliteEntity
    {
        /// <summary>
        /// Called before any other member so that the table exists on a fresh database.
        /// </summary>
        void CreateTableIfNotExists();

        TEntity FindById(Guid id);

        IEnumerable<TEntity> GetAll();

        /// <summary>
        /// Добавляет сущность
        /// </summary>
        /// <param name="entity">Сущность</param>
        Guid Insert(TEntity entity);

        /// <summary>
        /// Обновляет сущность
        /// </summary>
        /// <param name="entity">Сущность</param>
        /// <returns>Были ли изменения?</returns>
        bool Update(TEntity entity);

        /// <summary>
        /// Удаляет сущность
        /// </summary>
        /// <param name="id">Id сущность</param>
        /// <returns>Была ли удалена сущность</returns>
        bool Delete(Guid id);

        /// <summary>
        /// Returns the count of rows removed, which can be lower than the number of ids passed when
        /// some do not exist.
        /// </summary>
        int BulkDelete(IEnumerable<Guid> ids);

        bool Exists(Guid id);

        /// <summary>
        /// Selects entities whose time falls between the two bounds.
        /// </summary>
        IEnumerable<TEntity> GetByTimeRange(DateTime from, DateTime to);
    }
}
