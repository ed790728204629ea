namespace Brarovo.Front.Api.LightningKVS.Interfaces
{
    using System;

    using Brarovo.Front.Api.Data.Kitchen;
    using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
    using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;

    /// <summary>
    /// Интерфейс модели взаимодействия менеджера подключений с экземпляром плагина
    /// </summary>
    public interface IPluginInstance : IDisposable
    {
        /// <summary>
        /// Обновить информацию о подключении
        /// </summary>
        void UpdateInfo(string settings, string client, bool isInit = false);

        /// <summary>
        /// Ожидать команду - начать асинхронное отслеживание связи с плагином
        /// </summary>
        /// <param name="message">Сообщение при ожидании</param>
        void WaitForCommand(string message);

        /// <summary>
        /// Получить идентификатор активного клиента
        /// </summary>
        /// <returns>Идентификатор клиента</returns>
        string GetClientId();

        /// <summary>
        /// Очистить экземпляр сервиса плагина
        /// </summary>
        void ClearInstanceService();

        /// <summary>
        /// Удаляет заказ у конкретного клиента
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        void DeleteOrderById(Guid orderId);
    }

    /// <summary>
    /// Per-display instance contract. It adds the business-day and main-terminal notifications that
    /// the loading checks depend on.
    /// </summary>
    public interface IKvsPluginInstance : IPluginInstance, IDisposable
    {
        string GetInstanceName();
        /// <summary>
        /// isHideOperation defaults to false, so callers that hide an order must pass it
        /// explicitly.
        /// </summary>
        void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto, bool isHideOperation = false);

        /// <summary>
        /// Изменение статуса бизнес-дня
        /// </summary>
        /// <param name="state">Статус бизнес-дня</param>
        void FiscalStateUpdated(FiscalState state);

        /// <summary>
        /// Метод для обработки подключения главного терминала к КВС
        /// </summary>
        /// <param name="mainTerminalDto">Дто главного терминала</param>
        void MainTerminalConnected(MainTerminalDto mainTerminalDto);

        void UpdateOrder(KvsOrderDto orderDto);
    }

    /// <summary>
    /// This one declares its own UpdateOrder. It is not tied to IKvsPluginInstance.UpdateOrder, so
    /// a class implementing both still needs just one method.
    /// </summary>
    public interface IOwnerInstance : IRemoverOrderInstance
    {
        void UpdateOrder(KvsOrderDto orderDto);
        void HideRecentBumpedOrder(IKitchenOrder order, KitchenOrderDataDto data, string terminalCode, string role);
    }

    public interface IRemoverOrderInstance
    {
        /// <summary>
        /// This overload has no isHideOperation flag, unlike the IKvsPluginInstance version.
        /// </summary>
        void DeleteIfNeedOrder(IKitchenOrder order, KitchenOrderDataDto routingDataDto);

        /// <summary>
        /// Удалить KitchenOrder из плагина, по orderId
        /// </summary>
        /// <param name="orderId"> ID удаляемого заказа</param>
        void DeleteOrderById(Guid orderId);

        /// <summary>
        /// Removes only the given routing data of the order. Contrast with DeleteOrderById, which
        /// drops the whole order.
        /// </summary>
        void RemoveKitchenOrderData(Guid orderId, KitchenOrderDataDto orderData);
    }
}
