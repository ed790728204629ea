using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// Состояния айтемов, пришедшие с сервера для заказа
    /// </summary>
    public class BumpStates : KitchenOrderStates, IComparable, ISqliteEntity
    {
        /// <summary>
        /// Id сущности
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Дата и время создания записи
        /// </summary>
        public DateTime TimeCreated { get; set; }

        /// <summary>
        /// Дата и время последнего изменения (в том числе и при добавлении)
        /// </summary>
        public DateTime TimeModified { get; set; }

        #region Methods

        /// <summary>
        /// Returns 0 only when item_states, states and Id all match, and -1 otherwise. The
        /// timestamp fields are not compared.
        /// </summary>
        public int CompareTo(Object obj)
        {
            BumpStates k = obj as BumpStates;
            if (k == null)
            {
                return -1;
            }

            // item_states and states come from KitchenOrderStates and are compared with IsEquals.
            if (!this.item_states.IsEquals(k.item_states))
            {
                return -1;
            }

            if (!this.states.IsEquals(k.states))
            {
                return -1;
            }

            if (this.Id != k.Id)
            {
                return -1;
            }

            return 0;
        }

        #endregion
    }
}
