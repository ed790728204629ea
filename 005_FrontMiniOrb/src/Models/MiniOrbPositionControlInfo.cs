/*
 * Turns one MiniOrbPosition into the view data for a single order position.
 */
namespace FrontMiniOrb.Models
{
    using FrontMiniOrb.Models.Interfaces;
    using Brarovo.Front.Api.Lightning.Domain.Constants;
    using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Window;
    using System;

    /// <summary>
    /// Страница данных MiniOrbPosition
    /// </summary>
    public class MiniOrbPositionControlInfo : IMiniOrbPositionControlInfo
    {
        public Guid Id { get; set; }

        public string Text { get; set; }

        public IdOperations Command { get; set; }

        public DateTime ShowTime { get; set; }

        public int MiniOrbWarningSeconds { get; set; }

        public DateTime? BumpTime { get; set; }

        /// <summary>
        /// Id and Text come from the order's id and number. The warning seconds are supplied by the
        /// caller; KvsAgentModel passes the setting or 120.
        /// </summary>
        public MiniOrbPositionControlInfo(MiniOrbPosition pos, int miniOrbWarningSeconds)
        {
            this.Id = pos.OrderId;
            this.Text = pos.OrderNumber;
            this.Command = pos.CommandAction;
            this.ShowTime = pos.ShowTime;
            this.MiniOrbWarningSeconds = miniOrbWarningSeconds;
            this.BumpTime = pos.BumpTime;
        }
    }
}
