using DynamicData;
using KVS.Models.Interfaces;
using FrontLightning.Common.Models.Interfaces;

namespace KVS.Models
{
    /// <summary>
    /// Информация об окне
    /// </summary>
    public class WindowInfo : IWindowInfo
    {
        /// <summary>
        /// Only the text, count and flag members get defaults here. PluginStatus, Zoom,
        /// KvsBaseInfo, Average, MainTerminal and MainTerminalColor stay null until the caller sets
        /// them, and renderers must allow for that.
        /// </summary>
        public WindowInfo()
        {
            // An empty array rather than null, so bindings and loops over Orders work before the
            // first data arrives.
            Orders = new IOrderInfo[0];
            OrdersCountWait = 0;
            Message = string.Empty;
            Title = string.Empty;
            InputText = string.Empty;
            Window = string.Empty;
            // The receipt starts on the left and the window starts full screen unless the caller
            // says otherwise.
            IsReceiptLeft = true;
            IsFullScreen = true;
            ExceptionMessage = string.Empty;
            IsNeedPlaySound = false;
            NotShownParkedWaiting = 0;
            ComError = false;
            LoadingHistory = false;
            ShowingErrorWithTimer = false;
            // This is the default hide delay for the empty-history slider message.
            // OldOrdersMessageTimeout gets no default and stays 0.
            EmptyHistoryMessageTimeout = 3;
            HidingErrorWithTimer = false;
            ShowingOldOrdersError = false;
            // TryCount and TryCountLimit are not set here, so both start at 0.
            ShowingHistoryIsEmpty = false;
        }
        /// <summary>
        /// Имя окна
        /// </summary>
        public string Window { get; set; }
        /// <summary>
        /// Статус модуля
        /// </summary>
        public IPluginStatusInfo PluginStatus { get; set; }
        /// <summary>
        /// Сообщение для отображения
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Заголовок окна
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Присылаем в csv файле в параметр Caption
        /// </summary>
        public string InputText { get; set; }
        /// <summary>
        /// Чек слева или справа или по центру
        /// </summary>
        public bool IsReceiptLeft { get; set; }

        /// <summary>
        /// Информация о зумировании окна
        /// </summary>
        public IZoomInfo Zoom { get; set; }
        /// <summary>
        /// Информация об экрана окна
        /// </summary>
        public IKvsBaseInfo KvsBaseInfo { get; set; }
        /// <summary>
        /// Изменить статус в шапке для удаленного режима
        /// </summary>
        public bool ChangeStatus { get; set; }
        /// <summary>
        /// Количество ждущих заказов
        /// </summary>
        public int OrdersCountWait { get; set; }
        /// <summary>
        /// Показывать на весь экран
        /// </summary>
        public bool IsFullScreen { get; set; }
        /// <summary>
        /// Сообщения об исключении
        /// </summary>
        public string ExceptionMessage { get; set; }
        /// <summary>
        /// Количество попыток соединения
        /// </summary>
        public int TryCount { get; set; }
        /// <summary>
        /// Играть звуковое оповещение
        /// </summary>
        public bool IsNeedPlaySound { get; set; }
        /// <summary>
        /// Подключен ли прибор к СОМ порту
        /// </summary>
        public bool? ComStatus { get; set; }

        /// <summary>
        /// Ошибка на Com порте
        /// </summary>
        public bool ComError { get; set; }

        /// <summary>
        /// Информация о заказах
        /// </summary>
        public IOrderInfo[] Orders { get; set; }
        /// <summary>
        /// Количество попыток подключения
        /// </summary>
        public int TryCountLimit { get; set; }
        /// <summary>
        /// Количество отложенных заказов
        /// </summary>
        public int NotShownParkedWaiting { get; set; }

        /// <summary>
        /// Среднее время для ожидания
        /// </summary>
        public string Average { get; set; }

        /// <summary>
        /// Основной терминал
        /// </summary>
        public string MainTerminal { get; set; }

        /// <summary>
        /// Цвет основного терминала
        /// </summary>
        public string MainTerminalColor { get; set; }

        /// <summary>
        /// Загрузка истории
        /// </summary>
        public bool LoadingHistory { get; set; }

        /// <summary>
        /// Сообщение об ошибке 2-й-х чеков со слайдера с таймером
        /// </summary>
        public bool ShowingErrorWithTimer { get; set; }

        /// <summary>
        /// Сообщение об ошибке 2-й-х чеков со слайдера пустая история с таймером
        /// </summary>
        public bool ShowingHistoryIsEmpty { get; set; }

        /// <summary>
        /// Сообщения со слайдера скрывать по таймеру
        /// </summary>
        public int EmptyHistoryMessageTimeout { get; set; }
       
        /// <summary>
        /// Таймер во что сообщения со слайдера скрывать с таймером
        /// </summary>
        public bool HidingErrorWithTimer { get; set; }
        public bool IsMiniOrbScreenVisible { get; set; }
        /// <summary>
        /// These layout values are not set in the constructor. They start at 0 until the caller
        /// fills them.
        /// </summary>
        public int RowsCount { get; set; }
        public double FontSizePosition { get; set; }
        public double FontSizeFooter { get; set; }
        public double FontSizeHeader { get; set; }

        /// <summary>
        /// Показать сообщение об ошибке в слайдере если не сделать пополнение за 24 часа.
        /// </summary>
        public bool ShowingOldOrdersError { get; set; }

        /// <summary>
        /// Таймер для отображения сообщения об ошибке в слайдере, если не сделать
        /// пополнение за 24 часа.
        /// </summary>
        public int OldOrdersMessageTimeout { get; set; }
    }
}
