namespace Brarovo.Front.Api.LightningKVS.MiniOrb.Services.Intrfaces
{
    using System;
    using System.Collections.Generic;

    using global::LoadingStatus.Checker;

    using Brarovo.Front.Api.Data.Common;
    using Brarovo.Front.Api.Data.Kitchen;
    using Brarovo.Front.Api.Lightning.Domain.Dto;
    using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
    using Brarovo.Front.Api.Lightning.Domain.Entities;
    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Config.Interfaces;
    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
    using Brarovo.LoadingStatus.Common.Interfaces;

    using KitchenOrderData = Brarovo.Front.Api.Lightning.Domain.Entities.KitchenOrderData;

    /// <summary>
    /// Сервис, работающий с дополнительными данными KitchenOrder
    /// </summary>
    public interface IMiniOrbExternalDataService
    {
        /// <summary>
        /// Проставить заказу данные об отбиве
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="seconds">Количество секунд</param>
        void SetMiniOrbBumpData(IKitchenOrder order, int seconds);

        /// <summary>
        /// Проставить заказу время показа на экране
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="orderDto">DTO заказа</param>
        void SetDateShown(IKitchenOrder order, MiniOrbOrderDto orderDto);

        /// <summary>
        /// Проверить необходимость удаления заказа по DTO
        /// </summary>
        /// <param name="oldOrderDto">DTO заказа</param>
        /// <param name="order">Заказ</param>
        /// <returns>Необходимость удаления</returns>
        bool NeedDeleteOrderByDto(MiniOrbOrderDto oldOrderDto, IKitchenOrder order);

        /// <summary>
        /// Проверить необходимость удаления заказа по его дополнительным данным
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="allExternalData">Дополнительные данные заказа</param>
        /// <returns>Необходимость удаления</returns>
        bool NeedDeleteOrderByIKitchenOrder(IKitchenOrder order, Dictionary<string, string> allExternalData);

        /// <summary>
        /// Получить все дополнительные данные заказа
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns>Дополнительные данные</returns>
        Dictionary<string, string> GetAllExternalData(IKitchenOrder order);

        /// <summary>
        /// Получить десериализованные дополнительные данные заказа
        /// </summary>
        /// <typeparam name="T">Целевой класс</typeparam>
        /// <param name="orderId">Id заказа</param>
        /// <param name="allExternalData">Дополнительные данные заказа</param>
        /// <param name="constant">Ключ дополнительных данных</param>
        /// <returns>Десериализованные данные</returns>
        T GetKitchenOrderDataSerialized<T>(Guid orderId, Dictionary<string, string> allExternalData, string constant)
            where T : KitchenOrderExternalDataInfoBase, new();

        /// <summary>
        /// Получить значение даты из дополнительных данных заказа
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="allExternalData">Дополнительные данные заказа</param>
        /// <param name="key">Ключ дополнительных данных</param>
        /// <returns>Значение даты</returns>
        DateTime? GetKitchenOrderDateTimeValue(Guid orderId, Dictionary<string, string> allExternalData, string key);

        /// <summary>
        /// Записать в DTO заказа данные из дополнительных данных
        /// </summary>
        /// <param name="orderDto">DTO заказа</param>
        /// <param name="order">Заказ</param>
        void SetDataFromKitchenExternalData(MiniOrbOrderDto orderDto, IKitchenOrder order);
    }

    /// <summary>
    /// Основной сервис экземпляра плагина
    /// </summary>
    public interface IMiniOrbInstanceService : IDisposable
    {
        /// <summary>
        /// Switches the service to another client connection.
        /// </summary>
        void ChangeClientId(string client);

        /// <summary>
        /// The client is passed along with the settings, so an update is applied for that client.
        /// </summary>
        void ChangeSettingsMiniOrb(ISettingsFrontMiniOrb settingsMiniOrbToUpdate, string client);

        void Activated();

        void Deactivated();

        /// <summary>
        /// tryCount gives the attempt number that goes with the error sent to the client.
        /// </summary>
        void SendWithError(string errorMessage, int tryCount);

        void ClearError();

        /// <summary>
        /// isOldOrdersError defaults to false; pass true when the send is for old orders that
        /// failed.
        /// </summary>
        void SendOrders(bool isOldOrdersError = false);

        bool HasError();

        void UpdateOrderCollection(MiniOrbOrderDto orderDto);

        /// <summary>
        /// With isHideOperation set, the order is being hidden rather than deleted outright.
        /// </summary>
        void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto = null, bool isHideOperation = false);

        void SendPluginStatus(PluginStatusDto status);

        void DeleteOrder(Guid orderId);

        /// <summary>
        /// Replaces the per-instance loading checker, for example after the instance is rebuilt.
        /// </summary>
        void ChangeInstanceChecker(IComponentChecker<IComponentDefinitionState> checker);

        /// <summary>
        /// Page numbers are passed on to IMiniOrbSortService.GetSortedOrders.
        /// </summary>
        void ChangePage(int page);

        bool IsActiveTerminal();
    }

    /// <summary>
    /// Сервис маппинга заказов
    /// </summary>
    public interface IMiniOrbKitchenMapperService
    {
        KitchenOrderDataDto RoutingDataMapToDto(KitchenOrderData data);

        /// <summary>
        /// Maps a kitchen order to the DTO used on the small status screen.
        /// </summary>
        MiniOrbOrderDto KitchenOrderMapToDto(IKitchenOrder order);

        /// <summary>
        /// Fills the DTO with only the items meant for the display named kvsName.
        /// </summary>
        MiniOrbOrderDto UpdateOrderDtoForKvsInstance(
            IKitchenOrder order,
            MiniOrbOrderDto orderDto,
            MiniOrbDataDto dataDto,
            string kvsName,
            ISettingsFrontMiniOrb settingsMiniOrb);

        /// <summary>
        /// Tells whether the routing data sends this order to the display named kvsName.
        /// </summary>
        bool IsTerminalForShowOrder(KitchenOrderDataDto routingDataDto, string kvsName);

        /// <summary>
        /// Same as UpdateOrderDtoForKvsInstance, but keeps the order's items together instead of
        /// splitting them per display.
        /// </summary>
        MiniOrbOrderDto UpdateOrderDtoWithoutSeparationItems(
            IKitchenOrder order,
            MiniOrbOrderDto orderDto,
            MiniOrbDataDto dataDto,
            string kvsName,
            ISettingsFrontMiniOrb settingsMiniOrb);
    }

    /// <summary>
    /// Сервис работы с содержимым заказов
    /// </summary>
    public interface IMiniOrbKitchenOrderService : IDisposable
    {
        void Activated();

        /// <summary>
        /// Its signature matches an entity-changed event handler, so it can be subscribed straight
        /// to kitchen order changes.
        /// </summary>
        void Update(object o, EntityChangedEventArgs<IKitchenOrder> e);
    }

    /// <summary>
    /// Сервис сортировки заказов
    /// </summary>
    public interface IMiniOrbSortService
    {
        /// <summary>
        /// Writes its result into kvsData instead of returning it; data is the source, and only the
        /// given page is taken.
        /// </summary>
        void GetSortedOrders(MiniOrbDataDto data, MiniOrbDataDto kvsData, int page);
    }
}
