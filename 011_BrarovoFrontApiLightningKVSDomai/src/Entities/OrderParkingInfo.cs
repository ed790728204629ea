using System;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    /// <summary>
    /// Parking time of one order. It is null when the time is not set.
    /// </summary>
    public class OrderParkingInfo 
    {
        #region Properties

        /// <summary>
        /// ИД заказа
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Время парковки
        /// </summary>
        public DateTime? ParkingTime { get; set; }

        #endregion
    }
}
