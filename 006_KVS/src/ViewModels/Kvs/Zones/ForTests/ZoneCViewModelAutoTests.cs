using FrontLightning.Common.Enums;
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Kvs.Zones.ForTests;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.ViewModels.Kvs.Zones.ForTests
{
    /// <summary>
    /// Модель представления списка заказов с информацией
    /// </summary>
    public class ZoneCViewModelAutoTests : IZoneCViewModelAutoTests
    {
        /// <summary>
        /// Количество заказов
        /// </summary>
        public int OrdersCount { get; set; }

        /// <summary>
        /// Видимость заказов в ожидания
        /// </summary>
        public bool IsVisibleOrderWaiting { get; set; }

        /// <summary>
        /// Цвет фона заказов в ожидания
        /// </summary>
        public string TextOrderWaitingBackground { get; set; }

        /// <summary>
        /// Контент заказов в ожидания
        /// </summary>
        public string OrderWaiting { get; set; }

        /// <summary>
        /// Видимость заказов которые не отображаются в списке
        /// </summary>
        public bool IsVisibleNotShownParked { get; set; }

        /// <summary>
        /// Колонка для заказов которые не отображаются в списке
        /// </summary>
        public int ColumnNotShown { get; set; }

        /// <summary>
        /// Цвет фона заказов которые не отображаются в списке
        /// </summary>
        public string NotShownParkedOrdersBackground { get; set; }

        /// <summary>
        /// Контент заказов которые не отображаются в списке
        /// </summary>
        public string NotShownParkedOrders { get; set; }

        /// <summary>
        /// Цвет статус внешнего пульта
        /// </summary>
        public string RemoteControllerForeground { get; set; }

        /// <summary>
        /// Цвет статус работы
        /// </summary>
        public string TextWorkingForeground { get; set; }

        /// <summary>
        /// Статус работы сенсорного экрана
        /// </summary>
        public string TouchScreenStatus { get; set; }

        /// <summary>
        /// Статус работы линии
        /// </summary>
        public string WorkStatus { get; set; }

        /// <summary>
        /// Текущее имя монитора
        /// </summary>
        public string MonitorName { get; set; }

        /// <summary>
        /// Текущее время
        /// </summary>
        public string Timer { get; set; }

        /// <summary>
        /// Включен ли тачскрин
        /// </summary>
        public bool TouchScreenEnabled { get; set; }

        /// <summary>
        /// Цвет статус сенсорного экрана
        /// </summary>
        public string TouchScreenStatusForeground { get; set; }

        /// <summary>
        /// Текущая средняя скорость приготовления
        /// </summary>
        public string CurrentAverage { get; set; }

        /// <summary>
        /// Статус внешнего пульта
        /// </summary>
        public string RemoteControllerStatus { get; set; }

        /// <summary>
        /// Главный терминал
        /// </summary>
        public string MainTerminal { get; set; }

        /// <summary>
        /// Цвет главного терминала
        /// </summary>
        public string MainTerminalColor { get; set; }

        /// <summary>
        /// Видимость статуса работы
        /// </summary>
        public bool WorkStatusVisible { get; set; }

        /// <summary>
        /// Copy base model
        /// </summary>
        public static IZoneCViewModelAutoTests Clone(IZoneCViewModel zoneC) => new ZoneCViewModelAutoTests
        {
            ColumnNotShown = zoneC.ColumnNotShown,
            CurrentAverage = zoneC.CurrentAverage,
            IsVisibleNotShownParked = zoneC.IsVisibleNotShownParked,
            IsVisibleOrderWaiting = zoneC.IsVisibleOrderWaiting,
            MainTerminal = zoneC.MainTerminal,
            MainTerminalColor = zoneC.MainTerminalColor,
            MonitorName = zoneC.MonitorName,
            Timer = zoneC.Timer,
            NotShownParkedOrders = zoneC.NotShownParkedOrders,
            NotShownParkedOrdersBackground = zoneC.NotShownParkedOrdersBackground,
            OrderWaiting = zoneC.OrderWaiting,
            RemoteControllerForeground = zoneC.RemoteControllerForeground,
            RemoteControllerStatus = zoneC.RemoteControllerStatus,
            TextOrderWaitingBackground = zoneC.TextOrderWaitingBackground,
            TextWorkingForeground = zoneC.TextWorkingForeground,
            TouchScreenEnabled = zoneC.TouchScreenEnabled,
            TouchScreenStatus = zoneC.TouchScreenStatus,
            TouchScreenStatusForeground = zoneC.TouchScreenStatusForeground,
            WorkStatus = zoneC.WorkStatus,
            WorkStatusVisible = zoneC.WorkStatusVisible
        };

        /// <inheritdoc/>
        public void ManualUpdate(IWindowInfoBase window)
        {
        }

        /// <inheritdoc/>
        public void SendAction(IdOperations action, bool status)
        {
        }
    }
}
