using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.KVS.Domain.Helpers;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// Order as shown on the kitchen display.
    /// </summary>
    public class Order : ICloneable
    {
        /// <summary>
        /// Номер чека (открывшего заказ).
        /// </summary>
        public string CashNumber { get; set; } = string.Empty;

        /// <summary>
        /// Тип заказа.
        /// </summary>
        public string OrderType { get; set; } = string.Empty;

        /// <summary>
        /// The default order type color is white.
        /// </summary>
        public string OrderTypeColor { get; set; } = BackgroundColors.WhiteColor;

        public string OrderTypeBackgroundColor { get; set; } = string.Empty;

        /// <summary>
        /// Номер заказа.
        /// </summary>
        public string Number { get; set; } = string.Empty;

        /// <summary>
        /// Очередь, к которой принадлежит заказ
        /// </summary>
        public string Line { get; set; } = string.Empty;

        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime CreateDate { get; set; }

        /// <summary>
        /// Был заказ удален или нет
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Id заказа
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Выбран заказ или нет
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// Время приготовления
        /// </summary>
        public DateTime? DateShown { get; set; }

        /// <summary>
        /// Желтый таймер опоздания
        /// </summary>
        public int YellowOverdueTimer { get; set; }

        /// <summary>
        /// Красный таймер опоздания
        /// </summary>
        public int RedOverdueTimer { get; set; }

        /// <summary>
        /// Номер партии доставки
        /// </summary>
        public int CurrentPart { get; set; }

        /// <summary>
        /// Количество партий
        /// </summary>
        public int NumberOfParts { get; set; }

        /// <summary>
        /// Активный или неактивный (статус заказа) 'Готовится' или 'Закрыт'
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Список блюд в заказе
        /// </summary>
        public List<Modificator> Modificators { get; set; } = new List<Modificator>();

        /// <summary>
        /// Откуда заказ
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// Цвет фона откуда заказ
        /// </summary>
        public string FromBackgroundColor { get; set; }

        /// <summary>
        /// Нужно ли отображать только картинку откуда заказ
        /// </summary>
        public bool ShowOnlyPictureFrom { get; set; }

        /// <summary>
        /// Цвет фона заказа 
        /// </summary>
        public string OrderBackgroundColor { get; set; }

        /// <summary>
        /// Время сохранения заказа
        /// </summary>
        public DateTime? SaveTime { get; set; }

        /// <summary>
        /// Время открытия заказа в кухню 
        /// </summary>
        public DateTime? OpenForPaymentTime { get; set; }

        /// <summary>
        /// Время закрытия заказа в кухне
        /// </summary>
        public DateTime? PaymentTime { get; set; }

        /// <summary>
        /// Время перемещения заказаа в стоп-лист
        /// </summary>
        public DateTime? ParkingTime { get; set; }

        /// <summary>
        /// Время для таймера
        /// </summary>
        public DateTime? DateForTimer { get; set; }

        /// <summary>
        /// Заказ привязан к мульти-заказу
        /// </summary>
        public bool MultiOrderToLeft { get; set; }

        /// <summary>
        /// Заказ является мульти-заказом
        /// </summary>
        public bool MultiOrderToRight { get; set; }

        /// <summary>
        /// Тип изображения заказа. По нему определяется соответствующий ресурс.
        /// </summary>
        public string ImageType { get; set; }

        /// <summary>
        /// Тип изображения внизу заказа (передается на КДС)
        /// </summary>
        public string FooterImageType { get; set; }

        /// <summary>
        /// Идентификатор группы заказов
        /// </summary>
        public Guid? GroupId { get; set; }

        /// <summary>
        /// Признак того, что заказ является Owner, в группе
        /// </summary>
        public bool IsOwnerGroup { get; set; }

        /// <summary>
        /// Признак выполненного заказа
        /// </summary>
        public bool IsDone { get; set; }

        
        public bool CloseDateTimePriority { get; set; }

        /// <summary>
        /// Время окончания приготовления заказа, для проверки
        /// </summary>
        public DateTime? BillDate { get; set; }
        
        /// <summary>
        /// Время у чека вышло
        /// </summary>
        public DateTime? ArrowTime => (BillDate != null) ? ((BillDate < this.CreateDate) ? this.CreateDate : BillDate) : null;

        /// <summary>
        /// Пустой заказ
        /// </summary>
        public bool IsEmpty { get; set; }

        public bool SkipForward { get; set; }

        /// <summary>
        /// Клонировать.
        /// </summary>
        public object Clone()
        {
            // Copies the listed fields into a new order. The Modificators list is left at its
            // default empty list in the copy.
            return new Order
            {
                Id = this.Id,
                Selected = this.Selected,
                IsDeleted = this.IsDeleted,
                CashNumber = this.CashNumber,
                OrderType = this.OrderType,
                Number = this.Number,
                Status = this.Status,
                DateShown = this.DateShown,
                YellowOverdueTimer = this.YellowOverdueTimer,
                RedOverdueTimer = this.RedOverdueTimer,
                CurrentPart = this.CurrentPart,
                NumberOfParts = this.NumberOfParts,
                Line = this.Line,
                From = this.From,
                FromBackgroundColor = this.FromBackgroundColor,
                ShowOnlyPictureFrom = this.ShowOnlyPictureFrom,
                OrderTypeColor = this.OrderTypeColor,
                OrderTypeBackgroundColor = this.OrderTypeBackgroundColor,
                IsEmpty = this.IsEmpty,
                CreateDate = this.CreateDate,
                OrderBackgroundColor = this.OrderBackgroundColor,
                ParkingTime = this.ParkingTime,
                PaymentTime = this.PaymentTime,
                OpenForPaymentTime = this.OpenForPaymentTime,
                SaveTime = this.SaveTime,
                MultiOrderToLeft = this.MultiOrderToLeft,
                MultiOrderToRight = this.MultiOrderToRight,
                ImageType = this.ImageType,
                FooterImageType = this.FooterImageType,
                GroupId = this.GroupId,
                IsOwnerGroup = this.IsOwnerGroup,
                IsDone = this.IsDone,
                DateForTimer = this.DateForTimer,
                CloseDateTimePriority = this.CloseDateTimePriority,
                BillDate = this.BillDate,
                SkipForward = this.SkipForward
            };
        }

        /// <summary>
        /// order must not be null.
        /// </summary>
        public bool IsMulti(Order order)
        {
            return IsMulti(order.Id, order.GroupId);
        }

        /// <summary>
        /// Проверить, что переданные Id и GroupId того же заказа, группы заказов.
        /// </summary>
        /// <param name="orderId">Id заказа.</param>
        /// <param name="groupId">Id группы заказа.</param>
        public bool IsMulti(Guid orderId, Guid? groupId)
        {
            // Matching is done by MultiOrderHelper, using both order Ids and group Ids.
            return MultiOrderHelper.IsMulti(this.Id, orderId, this.GroupId, groupId);
        }
    }
}
