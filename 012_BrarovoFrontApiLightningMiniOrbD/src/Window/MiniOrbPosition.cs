/*
 * Describes one order's place on the mini-orb window: its Id, its number, its show time and an
 * optional bump time. The constructor always sets CommandAction to MiniOrbPosition, and callers
 * may change it afterwards through the setter.
 */
using System;

using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace Brarovo.Front.Api.Lightning.MiniOrb.Domain.Window
{
    public class MiniOrbPosition
    {
        public Guid OrderId { get; set; }
        public string OrderNumber { get; set; }
        public IdOperations CommandAction { get; set; }
        public DateTime ShowTime { get; set; }
        public DateTime? BumpTime { get; set; }

        public MiniOrbPosition(Guid id, string orderName, DateTime showTime, DateTime? bumpTime)
        {
            OrderId = id;
            OrderNumber = orderName;
            CommandAction = IdOperations.MiniOrbPosition;
            ShowTime = showTime;
            BumpTime = bumpTime;
        }
    }
}
