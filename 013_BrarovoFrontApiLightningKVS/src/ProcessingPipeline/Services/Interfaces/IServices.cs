namespace Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Services.Interfaces
{
    using System.Collections.Generic;
    using System.Collections.Specialized;

    using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
    using Brarovo.Front.Api.LightningKVS.ProcessingPipeline.Interfaces;

    /// <summary>
    /// Сервис счетчика
    /// </summary>
    public delegate void CounterChangedEventHendler();

    /// <summary>
    /// Сервис для получения кол-ва входных данных для определения необходимости передачи
    /// </summary>
    public interface ICounter
    {
        /// <summary>
        /// Событие, реагирующее на изменение счетчика
        /// </summary>
        event CounterChangedEventHendler ChangedEventHandler;

        /// <summary>
        /// Количество данных в очереди
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Увеличить кол-во входящих в конвейер данных
        /// </summary>
        void Increment();

        /// <summary>
        /// Уменьшить кол-во входящих в конвейер данных
        /// </summary>
        void Decrement();

        /// <summary>
        /// Сбросить счетчик
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// Сервис для сбора заказов со всех уровней
    /// </summary>
    public interface ILevelsOrderCollector
    {
        /// <summary>
        /// Получить заказы
        /// </summary>
        /// <returns>Заказы</returns>
        List<KvsOrderDto> GetOrders();
    }

    /// <summary>
    /// Сервис для реализации любого алгоритма обработки
    /// </summary>
    public interface IRouter
    {
        /// <summary>
        /// Проверять и переносить заказ на новый уровень.
        /// </summary>
        /// <param name="levels">Сервисы для рассылки очереди заказов</param>
        /// <param name="data">Данные очередного состояния заказа</param>
        void Routing(IProcessingQueueLevel[] levels, KvsOrderDto data);
    }

    /// <summary>
    /// Сервис для отправки заказа в MiniOrb или KVS
    /// </summary>
    public interface ISender
    {
        /// <summary>
        /// Отправки заказов в MiniOrb или KVS
        /// </summary>
        /// <param name="orders">Очередь заказов</param>
        /// <returns>Переданы ли данные</returns>
        bool Send(OrderedDictionary orders);

        /// <summary>
        /// Sends only the number of orders, not the orders themselves.
        /// </summary>
        void SendOrdersCount();
    }

    /// <summary>
    /// Сервис для получения данных для MiniOrb или Kvs
    /// </summary>
    public interface ITransporter
    {
        /// <summary>
        /// Метод для получения эталонного состояния заказа между очередями
        /// </summary>
        /// <param name="levels">Сервисы для рассылки очереди заказов</param>
        void Transporting(IProcessingQueueLevel[] levels);
    }

    /// <summary>
    /// Интерфейс, определяющий контракт действий по обновлению состояния ордера
    /// </summary>
    public interface IUpdater
    {
        /// <summary>
        /// Обнновить заказ по отбор
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="orders">Очередь заказов</param>
        /// <param name="updateData">Данные заказа</param>
        /// <returns>Новый заказ с обновленными данными</returns>
        KvsOrderDto Update(KvsOrderDto order, OrderedDictionary orders, KvsOrderDto updateData = null);
    }
}
