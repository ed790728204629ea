using System;
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;

namespace KVS.Models.ControlInfos
{
    /// <summary>
    /// Display data for one order block on the screen or in history.
    /// </summary>
    public class OrderInfo : IOrderInfo
    {
        /// <summary>
        /// Id заказа
        /// </summary>
        public Guid Id { get; set; }

     

        /// <summary>
        /// Относится ли другой заказ к тому же мульти-заказу
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public bool IsMulti(IOrderInfo order)
        {
            // Compares both Id and GroupId, so blocks of one multi-order can be matched.
            return IsMulti(order.Id, order.GroupId);
        }
        
        /// <summary>
        /// Относится ли заказ с указанными идентификаторами к тому же мульти-заказу
        /// </summary>
        private bool IsMulti(Guid orderId, Guid? groupId)
        {
            return MultiOrderHelper.IsMulti(Id, orderId, GroupId, groupId);
        }

        /// <summary>
        /// Картинка для футера
        /// </summary>
        public string FooterImageType { get; set; } = string.Empty;

        /// <summary>
        /// Удалить текущую линию
        /// </summary>
        public bool IsDeleted { get; set; }

        public string Line { get; set; } = string.Empty;

        /// <summary>
        /// Является ли заказ выбранным?
        /// Выбранный заказ помечается цветом GreenSelect
        /// </summary>
        public bool Selected { get; set; }
        /// <summary>
        /// Переключение на желтый цвет в секундах
        /// </summary>

        public int YellowOverdueTimer { get; set; }
        /// <summary>
        /// Переключение на красный цвет в секундах
        /// </summary>
        public int RedOverdueTimer { get; set; }
        /// <summary>
        /// Номер кассы
        /// </summary>
        public string CashNumber { get; set; } = string.Empty;

        public string OrderType { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to white so text is visible when no type colour is given.
        /// </summary>
        public string OrderTypeColor { get; set; } = BackgroundColors.WhiteColor;
        public string OrderTypeBackgroundColor { get; set; } = string.Empty;

        /// <summary>
        /// Текущая часть чека
        /// </summary>
        public int CurrentPart { get; set; }

        /// <summary>
        /// Кол-во частей чека
        /// </summary>
        public int NumberOfParts { get; set; }

        /// <summary>
        /// Тип кода или номера заказа
        /// </summary>
        public string ImageType { get; set; } = string.Empty;

        /// <summary>
        /// Номер заказа
        /// </summary>
        public string Number { get; set; } = string.Empty;

        /// <summary>
        /// Статус заказа
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Not initialized, so this can be null.
        /// </summary>
        public IModificatorInfo[] ModifiersInfo { get; set; }

        /// <summary>
        /// Время отображения заказа
        /// </summary>
        public DateTime? DateShown { get; set; } = DateTime.Now;

        /// <summary>
        /// Показать только картинку и время из модификаторов
        /// </summary>
        public bool ShowOnlyPictureFrom { get; set; }
        /// <summary>
        /// Кол-во минут спустя которых заказ считается истекшим
        /// </summary>
        public int ExpiredOrderTime { get; set; }
        /// <summary>
        /// От кого
        /// </summary>
        public string From { get; set; } = string.Empty;

        /// <summary>
        /// Цвет заднего фона таблички "от кого"
        /// </summary>
        public string FromBackgroundColor { get; set; } = string.Empty;

        public string ModifiersBackground { get; set; } = BackgroundColors.WhiteColor;
        /// <summary>
        /// Время, на которое заказ был отложен
        /// </summary>
        public DateTime? ParkingTime { get; set; }
        /// <summary>
        /// An order counts as parked only when it has a parking time and its modifier background is
        /// pink. Either one alone is not enough.
        /// </summary>
        public bool IsParkingOrder => ParkingTime.HasValue && ModifiersBackground == BackgroundColors.PinkColor;

        
        /// <summary>
        /// Левый ли заказ
        /// </summary>
        public bool MultiOrderToLeft { get; set; }
        /// <summary>
        /// Правый ли заказ
        /// </summary>
        public bool MultiOrderToRight { get; set; }
        public bool IsFull { get; set; }
        public bool IsDone { get; set; }
        public Guid? GroupId { get; set; }

        /// <summary>
        /// Отображение незакрытого чека 
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// По какому времени считать таймер для заказа 
        /// </summary>
        public DateTime? DateForTimer { get; set; }

        /// <summary>
        /// Приоритет дат при показе таймера (по закрытию или по открытию)
        /// </summary>
        public bool CloseDateTimePriority { get; set; }

        /// <summary>
        /// Подключен ли заказ с последующим подключением справа
        /// </summary>
        public bool ContinueToRight { get; set; }

        /// <summary>
        /// Левый ли это блок в заказе (только для истории)
        /// </summary>
        public bool IsFirstBlockInOrder { get; set; }
        /// <summary>
        /// Правый ли это блок в заказе (только для истории)
        /// </summary>
        public bool IsLastBlockInOrder { get; set; }
        /// <summary>
        /// Центральный ли это блок в заказе (только для истории)
        /// </summary>
        public bool IsCenterBlockInOrder { get; set; }
        /// <summary>
        /// Левая ли это стрелка в последнем блоке заказа (только для истории)
        /// </summary>
        public bool IsLeftArrowMFY { get; set; }
        /// <summary>
        /// Правая ли это стрелка в последнем блоке заказа (только для истории)
        /// </summary>
        public bool IsRightArrowMFY { get; set; }
    }
}
