namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces
{
    using System;

    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

    /// <summary>
    /// Сервис для обработки возможных состояний заказа
    /// </summary>
    public interface IBumpStatesService
    {
        /// <summary>
        /// Дата обновления источника данных
        /// </summary>
        DateTime? FiscalStateDate { get; }

        /// <summary>
        /// Добавление в базу данных
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="states">Состояние с временем заказа</param>
        void Insert(Guid orderId, KitchenOrderStates states);

        /// <summary>
        /// Получение записи базы данных
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <returns>Данные о состоянии заказа</returns>
        BumpStates Get(Guid orderId);

        /// <summary>
        /// Обновление состояния заказа
        /// </summary>
        /// <param name="currentStates">Состояние заказа в базе данных</param>
        /// <param name="state">Состояние заказа с информацией о времени, который необходимо проставить заказу</param>
        void Update(BumpStates currentStates, KitchenOrderStates state);

        /// <summary>
        /// Очищает данные о состояниях заказов
        /// </summary>
        void ClearData();


        /// <summary>
        /// Обновляет дату обновления источника данных
        /// </summary>
        /// <param name="fiscalStateDate">Дата открытия бизнес-дня</param>
        void UpdateFiscalStateDate(DateTime? fiscalStateDate);
    }
}
