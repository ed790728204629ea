/*
 * Contracts for what the board's models carry. IWindowInfo is the screen content pushed to the
 * view models. IBumpInfo is a bump action. The status and position types describe the plug-in's
 * component states and the order numbers on the board.
 */
using System;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace FrontMiniOrb.Models.Interfaces
{
    // The contracts of the board's models, each the public surface of its class.

    public interface IWindowInfo : IWindowInfoBase
    {
        IPluginStatusInfo PluginStatus { get; set; }
        string Message { get; set; }
        string Title { get; set; }
        string InputText { get; set; }
        bool IsReceiptLeft { get; set; }
        MiniOrbPositionControlInfo[] MiniOrbPosControlInfos { get; set; }
        bool ChangeStatus { get; set; }
        int OrdersCountWait { get; set; }
        bool IsFullScreen { get; set; }
        string ExceptionMessage { get; set; }
        int TryCount { get; set; }
        bool IsNeedPlaySound { get; set; }
        /// <summary>
        /// Nullable, so it has three states: unset, true and false.
        /// </summary>
        bool? ComStatus { get; set; }
        int TryCountLimit { get; set; }
        int NotShownParkedWaiting { get; set; }
        int OrdersCount { get; set; }
        bool ShowingOldOrdersError { get; set; }
        bool ShowingErrorWithTimer { get; set; }
        int OldOrdersMessageTimeout { get; set; }
        bool HidingErrorWithTimer { get; set; }
        bool EnablePagination { get; set; }
        int ActivePage { get; set; }
    }

    public interface IBumpInfo : IInputInfo
    {
        /// <summary>
        /// The Guid of the order to bump. The agent sends an order Guid in the bump command.
        /// </summary>
        Guid OrderId { get; set; }
        bool IsAutoClear { get; set; }
    }

    public interface IPluginStatusInfo
    {
        IComponentStatusInfo[] ComponentStatuses { get; set; }
    }

    public interface IComponentStatusInfo
    {
        string Title { get; set; }
        string Status { get; set; }
        string Color { get; set; }
        string[] Messages { get; set; }
    }

    public interface IMiniOrbPositionControlInfo
    {
        Guid Id { get; set; }
        string Text { get; set; }
        IdOperations Command { get; set; }
        /// <summary>
        /// ShowTime is always set, while BumpTime stays null until the order is bumped.
        /// </summary>
        DateTime ShowTime { get; set; }
        int MiniOrbWarningSeconds { get; set; }
        DateTime? BumpTime { get; set; }
    }
}
