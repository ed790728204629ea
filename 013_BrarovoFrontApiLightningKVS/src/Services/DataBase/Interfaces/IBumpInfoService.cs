namespace Brarovo.Front.Api.LightningKVS.Services.DataBase.Interfaces
{
    using System;
    using System.Collections.Generic;

    using Brarovo.Front.Api.Data.Kitchen;
    using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

    /// <summary>
    /// Сервис для работы с таблицей с данными настоящего состояния заказа
    /// </summary>
    public interface IBumpInfoService
    {
        /// <summary>
        /// Дата обновления источника данных
        /// </summary>
        DateTime? FiscalStateDate { get; }

        /// <summary>
        /// Получить конкретные данные
        /// </summary>
        /// <param name="orderId">Id запрашиваемого заказа</param>
        /// <returns>Данные</returns>
        BumpInfoData Get(Guid orderId);

        /// <summary>
        /// Получить данные
        /// </summary>
        /// <returns>Данные</returns>
        List<BumpInfoData> GetAllBumpInfo();

        /// <summary>
        /// Добавить данные
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="info">Данные времени хранения</param>
        /// <param name="timeCreated">Дата инициализации данных хранения</param>
        void Insert(IKitchenOrder order, KitchenOrderDataDto info, DateTime timeCreated);

        /// <summary>
        /// Обновить данные заказа
        /// </summary>
        /// <param name="orderDto">Ordet dto.</param>
        /// <param name="bumpInfo">Bump info.</param>
        void UpdateByKvsOrderDto(KvsOrderDto orderDto, BumpInfoData bumpInfo);

        /// <summary>
        /// Обновить данные о состоянии заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="valueToUpdate">Данные о состоянии обновляемого заказа</param>
        void Update<T>(IKitchenOrder order, T valueToUpdate) where T : IBumpActionInfo;

        /// <summary>
        /// Очищает данные о ранее обработанных заказах после их отбива
        /// </summary>
        void ClearData();

        /// <summary>
        /// Обновляет дату обновления источника данных
        /// </summary>
        /// <param name="fiscalStateDate">Дата открытия бизнес-дня</param>
        void UpdateFiscalStateDate(DateTime? fiscalStateDate);
    }
}
