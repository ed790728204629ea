/*
 * Holds the state of one item of a bumped order for the kitchen screen: id, parent id, deleted
 * flag, actions, bump and print times, and amount. It can be built from a KitchenOrderItemDataDto,
 * or cloned with its actions cloned one by one. CompareTo tests equality: it returns 0 only when
 * CompareAverageItems finds every field and the action list equal, and -1 otherwise.
 */
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// Инфа о айтеме бампнутого заказа для KVS
    /// </summary>
    public class BumpItemData : IComparable, ICloneable, IKvsObjectForEqualsOperation
    {
        #region Constructors

        /// <summary>
        /// Создание BumpItemData
        /// </summary>
        public BumpItemData()
        {

        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="data">Дата дто.</param>
        public BumpItemData(KitchenOrderItemDataDto data)
        {
            // Copies only id, actions, deleted and parentItemId, so TimeBumped, PrintTime and
            // Amount keep their defaults; data and data.actions must not be null.
            this.id = data.id;
            this.actions = new List<KVSActionDto>();
            foreach (var action in data.actions)
            {
                // Each action is cloned so the entity does not share action objects with the DTO;
                // a Clone result that is not a KVSActionDto is added as null by the as cast.
                this.actions.Add(action.Clone() as KVSActionDto);
            }

            this.deleted = data.deleted;
            this.parentItemId = data.parentItemId;
        }
        #endregion
        #region Props

        /// <summary>
        /// Ид айтема
        /// </summary>
        public Guid id { get; set; }

        /// <summary>
        /// Список действий по айтему
        /// </summary>
        public List<KVSActionDto> actions { get; set; }

        /// <summary>
        /// Null when the item has no parent; nullable equality in CompareAverageItems makes null
        /// match only null.
        /// </summary>
        public Guid? parentItemId { get; set; }

        /// <summary>
        /// Удален?
        /// </summary>
        public bool deleted { get; set; }

        /// <summary>
        /// Время бампа заказа.
        /// </summary>
        /// <value>
        /// The time bumped.
        /// </value>
        public DateTime? TimeBumped { get; set; }

        /// <summary>
        /// Время печати.
        /// </summary>
        /// <value>
        /// The print time.
        /// </value>
        public DateTime PrintTime { get; set; }

        /// <summary>
        /// Сумма.
        /// </summary>
        /// <value>
        /// The amount.
        /// </value>
        public decimal Amount { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Сравнение двух объектов
        /// </summary>
        public int CompareTo(Object obj)
        {
            // A null argument or one of another type counts as unequal.
            BumpItemData k = obj as BumpItemData;
            if (k == null)
            {
                return -1;
            }

            if (!CompareAverageItems(k))
            {
                return -1;
            }

            return 0;
        }

        private bool CompareAverageItems(BumpItemData other)
        {
            if (other == null)
                return false;

            // The two times go through EqualsDateTimeWithoutMilliseconds, id, parent, deleted flag
            // and amount use exact equality, and actions are compared last with IsEquals, so
            // this.actions must be set.
            if (other.TimeBumped.EqualsDateTimeWithoutMilliseconds(TimeBumped)
                && other.PrintTime.EqualsDateTimeWithoutMilliseconds(PrintTime)
                && other.id == id
                && other.parentItemId == parentItemId
                && other.deleted == deleted
                && other.Amount == Amount
                && this.actions.IsEquals(other.actions))
            {
                return true;
            }

            return false;
        }

        #endregion
        #region ICloneable
        /// <summary>
        /// Клонирует.
        /// </summary>
        public object Clone()
        {
            // Builds a new list of cloned actions so edits to the copy's actions leave the source
            // untouched; actions must not be null, which it is after the parameterless constructor
            // until assigned.
            BumpItemData bumpItemData = new BumpItemData()
            {
                TimeBumped = this.TimeBumped, 
                PrintTime = this.PrintTime, 
                id = this.id, 
                Amount = this.Amount, 
                deleted = this.deleted, 
                parentItemId = this.parentItemId,
                actions = this.actions
                    .Select(action => action.Clone() as KVSActionDto)
                    .ToList()
            };
            return bumpItemData;
        }
        #endregion
    }
}
