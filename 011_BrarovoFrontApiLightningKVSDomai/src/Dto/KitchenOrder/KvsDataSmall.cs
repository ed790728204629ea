/*
 * Lighter copy of a KvsDataDto that keeps its status and settings but none of its order lists. The
 * constructor fills it from the larger object.
 */
using System;
using System.ComponentModel;
using Brarovo.Front.Api.Lightning.KVS.Domain.Window;

namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    [Serializable]
    public class KvsDataSmall
    {
        [DefaultValue("")]
        public string Id { get; set; } = string.Empty;

        [DefaultValue("")]
        public string Code { get; set; } = string.Empty;

        [DefaultValue("")]
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public int OrdersCount { get; set; }

        [DefaultValue("")]
        public string ExceptionMessage { get; set; }

        public int TryCount { get; set; }
        public TerminalSettings TerminalSettings { get; set; } = new TerminalSettings();
        public Zoom Zoom { get; set; }
        public bool HasOldOrdersError { get; set; }

        /// <summary>
        /// Throws NullReferenceException when bigDto is null. Code is never set and stays empty.
        /// Zoom is shared with bigDto, while TerminalSettings is filled through Update on this
        /// object's own instance.
        /// </summary>
        public KvsDataSmall(KvsDataDto bigDto)
        {
            Id = bigDto.Id;
            Name = bigDto.Name;
            IsActive = bigDto.IsActive;
            OrdersCount = bigDto.OrdersCount;
            ExceptionMessage = bigDto.ExceptionMessage;
            TryCount = bigDto.TryCount;
            TerminalSettings.Update(bigDto.TerminalSettings);
            Zoom = bigDto.Zoom;
            HasOldOrdersError = bigDto.HasOldOrdersError;
        }

        /// <summary>
        /// Leaves every property at its initializer value.
        /// </summary>
        public KvsDataSmall()
        {

        }
    }
}
