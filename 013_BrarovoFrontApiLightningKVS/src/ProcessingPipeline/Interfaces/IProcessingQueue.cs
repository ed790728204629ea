namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces
{
    using System;
    using System.Collections.Generic;

    using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;

    /// <summary>
    /// Определяет контракт для компонентов конвейера обработки
    /// </summary>
    public interface IProcessingQueue : IDisposable
    {
        /// <summary>
        /// добавить данные
        /// </summary>
        /// <param name="message">данные</param>
        void Add(KvsOrderDto message);
    }

    /// <summary>
    /// Определяет контракт для компонентов конвейера обработки
    /// </summary>
    public interface IProcessingQueueLevel : IDisposable
    {
        /// <summary>
        /// Реагировать на обновление ордера
        /// </summary>
        event OrderUpdatedEventHandler OrderUpdatedEventHandler;

        /// <summary>
        /// Содержимое изменено
        /// </summary>
        bool IsChanged { get; set; }

        /// <summary>
        /// добавить данные
        /// </summary>
        /// <param name="message">данные</param>
        void Add(KvsOrderDto message);

        /// <summary>
        /// Взять
        /// </summary>
        /// <param name="order">заказ</param>
        /// <param name="orderMessages">сообщения заказа</param>
        /// <param name="childrenOrders">клонированные заказы</param>
        /// <param name="childrenMessages">сообщения клонированных заказов</param>
        /// <returns>возвращает заказ</returns>
        KvsOrderDto PullOrder(
            KvsOrderDto order,
            out List<KvsOrderDto> orderMessages,
            out List<KvsOrderDto> childrenOrders,
            out List<KvsOrderDto> childrenMessages);

        /// <summary>
        /// Выполнить безопасное действие
        /// </summary>
        /// <param name="action">действие</param>
        void SafeAction(Action action);

        /// <summary>
        /// Получить заказы напрямую
        /// </summary>
        /// <returns>заказы</returns>
        List<KvsOrderDto> GetOrders();

        /// <summary>
        /// Получить заказы по группам
        /// </summary>
        /// <param name="paymentOrders">оплаты</param>
        /// <param name="savedOrders">отправки</param>
        /// <param name="otherOrders">остальные</param>
        void GetOrdersByGroups(
            out List<KvsOrderDto> paymentOrders,
            out List<KvsOrderDto> savedOrders,
            out List<KvsOrderDto> otherOrders);

        /// <summary>
        /// Получить заказы по группам
        /// </summary>
        /// <param name="paymentOrders">оплаты</param>
        /// <param name="savedOrders">отправки</param>
        /// <param name="otherOrders">остальные</param>
        /// <param name="parkingOrders">ожидающие</param>
        void GetOrdersByGroups(
            out List<KvsOrderDto> paymentOrders,
            out List<KvsOrderDto> savedOrders,
            out List<KvsOrderDto> otherOrders,
            out List<KvsOrderDto> parkingOrders);

        /// <summary>
        /// Заменить заказы напрямую
        /// </summary>
        /// <param name="orders">заказы</param>
        /// <param name="messages">сообщения</param>
        void PushOrders(KvsOrderDto[] orders, List<KvsOrderDto> messages);

        /// <summary>
        /// Содержит ли очередь
        /// </summary>
        /// <param name="orderOrMessage">заказ или сообщение</param>
        /// <returns>результат проверки</returns>
        bool OrderContains(KvsOrderDto orderOrMessage);

        /// <summary>
        /// Передать в getToy
        /// </summary>
        void Send();
    }

    /// <summary>Определяет контракт для компонентов конвейера обработки</summary>
    public interface IProcessingQueueLevelCreator
    {
        /// <summary>Создать уровень с отправщиком</summary>
        /// <returns>уровень</returns>
        IProcessingQueueLevel CreateLevelWithSender();

        /// <summary>Создать уровень без отправщика</summary>
        /// <returns>уровень</returns>
        IProcessingQueueLevel CreateLevelWithoutSender();
    }

    /// <summary>
    /// Обработчик обновления ордера
    /// </summary>
    public delegate void OrderUpdatedEventHandler();
}
