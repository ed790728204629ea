/*
 * Holds the state of one mini-orb button tied to an order and a command, and raises ReactiveUI
 * change notifications for its bindable properties. The constructor fills the state and then sets
 * the text color. Update copies another position's state in and recolors. Clear resets the
 * bindable state to empty values. Action sends a bump for the current order through the agent
 * given to the constructor. UpdateColor decides the color: yellow once bumped, otherwise white or
 * red by comparing the seconds since ShowTime with MiniOrbWarningSeconds.
 */
using FrontLightning.CommonMiniOrb.Enums;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces;
using FrontMiniOrb.Models;
using FrontMiniOrb.Models.Interfaces;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB;
using ReactiveUI;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using System;
using Brarovo.Front.Api.Lightning.Domain.Entities;

namespace FrontMiniOrb.ViewModels.MiniORB
{
    /// <summary>
    /// Кнопка миниорб
    /// </summary>
    public class MiniOrbPositionViewModel : ReactiveObject, IMiniOrbPositionViewModel
    {
        private int miniOrbWarningSeconds;
        public int MiniOrbWarningSeconds
        {
            get => miniOrbWarningSeconds;
            set => this.RaiseAndSetIfChanged(ref miniOrbWarningSeconds, value);
        }

        private string textForegroundColor;
        public string TextForegroundColor
        {
            get => textForegroundColor;
            set => this.RaiseAndSetIfChanged(ref textForegroundColor, value);
        }

        /// <summary>
        /// Starts as None, so Action sends nothing until a real command is assigned.
        /// </summary>
        private IdOperations command = IdOperations.None;

        private string text;
        public string Text
        {
            get => text;
            set => this.RaiseAndSetIfChanged(ref text, value);
        }
        /// <summary>
        /// Команда билета
        /// </summary>
        public IdOperations Command
        {
            get => command;
            set => this.RaiseAndSetIfChanged(ref command, value);
        }

        private DateTime? bumpTime;
        public DateTime? BumpTime
        {
            get => bumpTime;
            set => this.RaiseAndSetIfChanged(ref bumpTime, value);
        }

        private bool isAfterBump;
        public bool IsAfterBump
        {
            get => isAfterBump;
            set => this.RaiseAndSetIfChanged(ref isAfterBump, value);
        }

        private Guid orderId;
        public Guid OrderId
        {
            get => orderId;
            set => this.RaiseAndSetIfChanged(ref orderId, value);
        }

        /// <summary>
        /// Has no change notification and defaults to Bump; neither Clear nor Update touches it, so
        /// it keeps whatever value was last set.
        /// </summary>
        public InputType ActionType { get; set; } = InputType.Bump;

        /// <summary>
        /// Set by the first Action, or passed into Update; while non-null, UpdateColor keeps the
        /// text yellow.
        /// </summary>
        private DateTime? firstBumpTimeFromUi;
        public DateTime? FirstBumpTimeFromUi
        {
            get => firstBumpTimeFromUi;
            set => this.RaiseAndSetIfChanged(ref firstBumpTimeFromUi, value);
        }

        /// <summary>
        /// Has no change notification; when it is null, UpdateColor leaves the current color
        /// unchanged.
        /// </summary>
        public DateTime? ShowTime { get; set; }

        private readonly IAgentModel currentAgent;

        public MiniOrbPositionViewModel(Guid orderId,
            IAgentModel currentAgent,
            IdOperations command,
            string text,
            DateTime? showTime,
            int miniOrbWarningSeconds,
            DateTime? bumpTime,
            bool isAfterBump)
        {
            this.currentAgent = currentAgent;
            OrderId = orderId;
            Command = command;
            Text = text;
            BumpTime = bumpTime;
            ShowTime = showTime;
            MiniOrbWarningSeconds = miniOrbWarningSeconds;
            IsAfterBump = isAfterBump;
            // Runs last because the color depends on ShowTime, IsAfterBump and
            // MiniOrbWarningSeconds, which must already be set.
            UpdateColor();
        }

        /// <summary>
        /// Метод реагирует на событие проставления кнопки
        /// </summary>
        public void Action()
        {
            IBumpInfo bumpInfo = new BumpInfo
            {
                Id = Command,
                Type = ActionType,
                OrderId = OrderId
            };
            // An empty position (no command, or an empty order id) returns here and is left with
            // no color change, no bump time and no send.
            if (bumpInfo.Id == IdOperations.None || bumpInfo.OrderId == Guid.Empty)
            {
                return;
            }

            if (TextForegroundColor != BackgroundColors.YellowColor)
            {
                TextForegroundColor = BackgroundColors.YellowColor;
            }

            // Records only the first press; later presses keep the original time.
            if (FirstBumpTimeFromUi == null)
            {
                FirstBumpTimeFromUi = DateTime.Now;
            }

            currentAgent.SendAction(bumpInfo);
        }

        public void Clear()
        {
            MiniOrbWarningSeconds = 0;
            TextForegroundColor = string.Empty;
            Text = string.Empty;
            Command = IdOperations.None;
            IsAfterBump = false;
            OrderId = Guid.Empty;
            ShowTime = null;
            BumpTime = null;
            FirstBumpTimeFromUi = null;
        }

        public void Update(IMiniOrbPositionViewModel up, DateTime? bumpTimeFromUi)
        {
            if ((up.BumpTime == null && BumpTime != null) || up.BumpTime != BumpTime || !string.Equals(up.Text, Text, StringComparison.OrdinalIgnoreCase))
            {
                BumpTime = up.BumpTime;
            }

            OrderId = up.OrderId;
            Text = up.Text;
            // The cast throws InvalidCastException if the supplied view model does not also
            // implement IActionViewModel.
            Command = ((IActionViewModel)up).Command;
            TextForegroundColor = up.TextForegroundColor;
            MiniOrbWarningSeconds = up.MiniOrbWarningSeconds;
            BumpTime = up.BumpTime;
            IsAfterBump = up.IsAfterBump;
            ShowTime = up.ShowTime;
            // Comes from the argument, not from the copied view model, so passing null drops the
            // local bump marker and the color falls back to timing unless IsAfterBump is set.
            FirstBumpTimeFromUi = bumpTimeFromUi;
            UpdateColor();
        }

        public void UpdateColor()
        {
            // After Clear, ShowTime is null, so the cleared empty color stays.
            if (ShowTime == null)
            {
                return;
            }

            var time = GetShowTime();

            // Reads the backing field, which holds the same value as FirstBumpTimeFromUi.
            if (IsAfterBump || firstBumpTimeFromUi != null)
            {
                TextForegroundColor = BackgroundColors.YellowColor;
            }
            else if (time < MiniOrbWarningSeconds)
            {
                TextForegroundColor = BackgroundColors.WhiteColor;
            }
            else if (time >= MiniOrbWarningSeconds)
            {
                TextForegroundColor = BackgroundColors.RedColor;
            }
        }

        private double GetShowTime()
        {
            // UpdateColor already returns early on a null ShowTime, so this guard only matters for
            // other callers.
            if(ShowTime == null)
            {
                return 0;
            }

            // Seconds elapsed since the show time: shown at 10:00:00 and now 10:00:45 gives 45.
            return (DateTime.Now - ShowTime.Value).TotalSeconds;
        }
    }
}
