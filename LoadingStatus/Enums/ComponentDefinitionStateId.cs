/*
 * Gives each loading step an identity and, through DescriptionAttribute, the title shown for it.
 */
using System.ComponentModel;

namespace Brarovo.LoadingStatus.Common.Enums
{
    /// <summary>
    /// The loading steps of the plug-in and the screens; the description is the step's title.
    /// </summary>
    public enum ComponentDefinitionStateId
    {
        /// <summary>
        /// The values are implicit. They count up from 0 in declaration order, so Settings is 0,
        /// the enum's default, and an unset step id reads as Settings.
        /// </summary>
        [Description("Настройки")]
        Settings,
        [Description("Настройки экрана")]
        SettingDefenition,
        [Description("Соединение")]
        Connection,
        [Description("Соединение с сервером")]
        ConnectionDefenition,
        [Description("Подключение")]
        Connecting,
        [Description("Получение заказов")]
        ConnectionOrders,
        [Description("Первая загрузка экрана")]
        FirstLoadingKvs,
        [Description("Общее состояние")]
        GlobalState,
        [Description("Оборудование")]
        HardwareProcessing,
        [Description("Запрос статуса")]
        InitQueryStatus,
        [Description("Подключение маршрутизации")]
        InitRouteConnection,
        [Description("Автоматическое добавление заказов")]
        KDSBalanceAutomationAddOrders,
        [Description("Кухонная печать")]
        KitchenPrinting,
        [Description("Маршрутизация заказов")]
        OrderRouting,
        [Description("Заказы агрегаторов")]
        ReceivingAggregatorOrders,
        [Description("Маршрутизация")]
        Routing,
        [Description("Статус маршрутизации заказов")]
        RoutingOrderStatus,
        [Description("Подключение сервисов")]
        ServicesConnect,
        [Description("Маршрутизация сервисов")]
        ServicesRouting,
        [Description("Статус терминала")]
        ServicesTerminalStatus,
        [Description("Ожидание фискального состояния")]
        WaitingFiscal,
        [Description("Ожидание главного терминала")]
        WaitingForMainTerminal,
        /// <summary>
        /// WaitingToConnect is 22. A member added at the end takes 23 and leaves the others as they
        /// are. A member inserted higher up shifts every later value by one, which changes the
        /// meaning of any value already stored as a number.
        /// </summary>
        [Description("Ожидание подключения")]
        WaitingToConnect
    }
}
